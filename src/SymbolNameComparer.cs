namespace ElveRo.PG5.Build
{
	/// <summary>
	/// Comparer for symbol names; the reader only creates it.
	/// </summary>
	public class SymbolNameComparer
	{
	}
}
