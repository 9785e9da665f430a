namespace CoreLibraryWrapper
{
	/// <summary>
	/// Holds no state, and constructing it allocates no native memory.
	/// </summary>
	public class BaseService
	{
		public BaseService()
		{
		}
	}
}
