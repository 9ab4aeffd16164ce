namespace Evvovik.IO
{
	public interface ITempDataDirectory
	{
		string DirPath { get; }
	}
}
