// Stand-in for the PCLStorage package: the app's local storage folder is the stand-in phone's storage folder.
namespace PCLStorage
{
	public static class FileSystem
	{
		public static IFileSystem Current { get; } = new PhoneFileSystem();
	}

	public interface IFileSystem
	{
		IFolder LocalStorage { get; }
	}

	public interface IFolder
	{
		string Path { get; }
	}

	class PhoneFileSystem : IFileSystem
	{
		public IFolder LocalStorage { get; } = new PhoneFolder();
	}

	class PhoneFolder : IFolder
	{
		public string Path => Phone.Phone.StorageFolder;
	}
}
