/*
 * Option sets for change tracking, overwriting copied files and filtering FTP listings.
 */
namespace Automation
{
	public enum ChangeIndicator { Unchanged, Modified }
	public enum OverwriteMode { Overwrite, DoNotOverwrite, OverwriteIfNewer, OverwriteIfLarger }
	public enum FtpListOption { FilesAndFolders, Files, Folders }
}
