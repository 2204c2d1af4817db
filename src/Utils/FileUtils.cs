/*
 * Wraps kernel32 file calls so that file and directory work can take paths longer than the usual
 * limit. Each public method turns '/' into '\' with NormalizeSeparator. ConvertToUnlimitPath then
 * adds the \\?\ or \\?\UNC\ prefix before the native call, while the names returned are built from
 * the caller's own path without the prefix. Existence checks and listings share one
 * FindFirstFileW/FindNextFileW pattern whose handle is closed after use. Error codes other than
 * "not found" become Win32Exception. DeleteAllFileEntiresFromTree combines GetFiles, DeleteFile
 * and GetDirectories to remove matching files through a whole directory tree.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections;

namespace MailMigrator.Utils
{
	/// <summary>
	/// File functions
	/// </summary>
	class FileUtils
	{
		// extended-length paths
		private const string m_extendLimitPrefix = @"\\?\";
		/// <summary>
		/// A UNC path such as \\server\share\f becomes \\?\UNC\server\share\f, dropping its own two
		/// leading backslashes.
		/// </summary>
		private const string m_extendUNCLimitPrefix = @"\\?\UNC\";

		/// <summary>
		/// Sequential layout mirroring the Win32 find record. 260 and 14 are the fixed character
		/// sizes of the long and short name fields, so the marshaller copies both names out of
		/// fixed buffers.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			private struct WIN32_FIND_DATA
		{
			public FileAttributes dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public uint dwReserved0;
			public uint dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
			public string cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=14)]
			public string cAlternateFileName;
		}

		/// <summary>
		/// FindFirstFileW reports failure with a handle of -1.
		/// </summary>
		private const long INVALID_HANDLE_VALUE = -1;
		/// <summary>
		/// GetFileAttributesW signals failure with 0xFFFFFFFF, which the int cast in DeleteFile
		/// turns into -1 to match this value.
		/// </summary>
		private const long INVALID_FILE_ATTRIBUTES = -1;

		/// <summary>
		/// Win32 error codes: 2 and 3 are read as a missing file or path, and 5 as access denied.
		/// </summary>
		private const long ERROR_FILE_NOT_FOUND = 2;
		private const long ERROR_PATH_NOT_FOUND = 3;
		private const long ERROR_ACCESS_DENIED = 5;

		/// <summary>
		/// Attribute and file-open flag bits, used here only as the return type of
		/// GetFileAttributesW.
		/// </summary>
		[Flags]
		private enum FILE_ATTRIBUT : uint
		{
			/// <summary>
			/// File is READONLY
			/// </summary>
			READONLY                   = 0x00000001,
			/// <summary>
			/// File is HIDDEN
			/// </summary>
			HIDDEN                     = 0x00000002,
			/// <summary>
			/// File is SYSTEM
			/// </summary>
			SYSTEM                     = 0x00000004,
			/// <summary>
			/// File is DIRECTORY
			/// </summary>
			DIRECTORY                  = 0x00000010,
			/// <summary>
			/// File is ARCHIVE
			/// </summary>
			ARCHIVE                    = 0x00000020,
			/// <summary>
			/// File is DEVICE
			/// </summary>
			DEVICE                     = 0x00000040,
			/// <summary>
			/// File is NORMAL
			/// </summary>
			NORMAL                     = 0x00000080,
			/// <summary>
			/// File is TEMPORARY
			/// </summary>
			TEMPORARY                  = 0x00000100,
			/// <summary>
			/// File is SPARSE_FILE
			/// </summary>
			SPARSE_FILE                = 0x00000200,
			/// <summary>
			/// File is REPARSE_POINT
			/// </summary>
			REPARSE_POINT              = 0x00000400,
			/// <summary>
			/// File is COMPRESSED
			/// </summary>
			COMPRESSED                 = 0x00000800,
			/// <summary>
			/// File is OFFLINE
			/// </summary>
			OFFLINE                    = 0x00001000,
			/// <summary>
			/// File is NOT_CONTENT_INDEXED
			/// </summary>
			NOT_CONTENT_INDEXED        = 0x00002000,
			/// <summary>
			/// File is ENCRYPTED
			/// </summary>
			ENCRYPTED                  = 0x00004000,
			/// <summary>
			/// File is WRITE_THROUGH
			/// </summary>
			WRITE_THROUGH              = 0x80000000,
			/// <summary>
			/// File is OVERLAPPED
			/// </summary>
			OVERLAPPED                 = 0x40000000,
			/// <summary>
			/// File is NO_BUFFERING
			/// </summary>
			NO_BUFFERING               = 0x20000000,
			/// <summary>
			/// File is RANDOM_ACCESS
			/// </summary>
			RANDOM_ACCESS              = 0x10000000,
			/// <summary>
			/// File is SEQUENTIAL_SCAN
			/// </summary>
			SEQUENTIAL_SCAN            = 0x08000000,
			/// <summary>
			/// File is DELETE_ON_CLOSE
			/// </summary>
			DELETE_ON_CLOSE            = 0x04000000,
			/// <summary>
			/// File is BACKUP_SEMANTICS
			/// </summary>
			BACKUP_SEMANTICS           = 0x02000000,
			/// <summary>
			/// File is POSIX_SEMANTICS
			/// </summary>
			POSIX_SEMANTICS            = 0x01000000,
			/// <summary>
			/// File is OPEN_REPARSE_POINT
			/// </summary>
			OPEN_REPARSE_POINT         = 0x00200000,
			/// <summary>
			/// File is OPEN_NO_RECALL
			/// </summary>
			OPEN_NO_RECALL             = 0x00100000,
			/// <summary>
			/// File is FIRST_PIPE_INSTANCE
			/// </summary>
			FIRST_PIPE_INSTANCE        = 0x00080000
		}

		/// <summary>
		/// The W entry points with Unicode marshalling are used because the \\?\ prefix is accepted
		/// only by the wide-character calls.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="FindFirstFileW", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern IntPtr findFirstFileW([MarshalAs(UnmanagedType.LPWStr)] string lpFileName, out WIN32_FIND_DATA lpFindFileData);

		[DllImport("kernel32.dll", EntryPoint="FindNextFileW", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool findNextFileW(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

		/// <summary>
		/// Every handle from findFirstFileW that passes IsValdFindFileHandle is closed with this
		/// call.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool FindClose(IntPtr hFindFile);

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool DeleteFileW([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern bool SetFileAttributesW([MarshalAs(UnmanagedType.LPWStr)] string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAttributes dwFileAttributes); 

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern FILE_ATTRIBUT GetFileAttributesW([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

		private static void CheckWin32Error()
		{
			// A last error of zero means no failure was recorded, so nothing is thrown. Otherwise
			// the parameterless Win32Exception picks up the same last error code and its message.
			int lastError = Marshal.GetLastWin32Error();
			if (lastError == 0)
			{
				return;
			}

			throw new System.ComponentModel.Win32Exception();
		}

		private static bool IsValdFindFileHandle(IntPtr findFile)
		{
			// Both zero and -1 count as failed handles, and ToInt64 lets the -1 test hold in both
			// 32-bit and 64-bit processes.
			return findFile != IntPtr.Zero && findFile.ToInt64() != FileUtils.INVALID_HANDLE_VALUE;
		}

		/// <summary>
		/// Check file existence
		/// </summary>
		/// <param name="fileName">file to test</param>
		/// <returns>true if exist, else false</returns>
		public static bool IsFileExists(string fileName)
		{
			if(fileName == null)
			{
				throw new ArgumentNullException("fileName");
			}

			if (fileName == String.Empty)
			{
				throw new ArgumentException("fileName");
			}

			WIN32_FIND_DATA findData;
			// The name is looked up as a find pattern; a match with the directory bit set gives
			// false, so only files count.
			IntPtr findFile = findFirstFileW(ConvertToUnlimitPath(NormalizeSeparator(fileName)), out findData);
			if (!IsValdFindFileHandle(findFile))
			{
				int lastError = Marshal.GetLastWin32Error();
				// A missing file or a missing folder both mean false; any other failure code
				// throws.
				if (lastError != ERROR_FILE_NOT_FOUND && lastError != ERROR_PATH_NOT_FOUND)
				{
					throw new System.ComponentModel.Win32Exception(lastError);
				}

				return false;
			}
			FileUtils.FindClose(findFile);

			return (findData.dwFileAttributes & FileAttributes.Directory) == 0;
		}

		/// <summary>
		/// FileDelete equivalent
		/// </summary>
		/// <param name="fileName">fileName parameter</param>
		public static void DeleteFile(string fileName)
		{
			if(fileName == null)
			{
				throw new ArgumentNullException("fileName");
			}

			if (fileName == String.Empty)
			{
				throw new ArgumentException("fileName");
			}

			// Separators and prefix are applied once, so the retry below works on the same
			// converted path.
			fileName = ConvertToUnlimitPath(NormalizeSeparator(fileName));

			bool success = DeleteFileW(fileName);
			if (!success)
			{
				int lastError = Marshal.GetLastWin32Error();
				// Access denied is handled as a read-only file: the attributes are read, the
				// read-only bit is cleared, and the delete is tried once more. For attributes 0x21
				// (read-only plus archive), the file is first set to 0x20. Any failure in these
				// steps throws through CheckWin32Error.
				if (lastError == ERROR_ACCESS_DENIED)
				{
					int fileAttributes = (int)GetFileAttributesW(fileName);
					if (fileAttributes == INVALID_FILE_ATTRIBUTES)
					{
						CheckWin32Error();
					}

					success = SetFileAttributesW(fileName, (FileAttributes)(fileAttributes & ~((int)FileAttributes.ReadOnly)));
					if (!success)
					{
						CheckWin32Error();
					}

					success = DeleteFileW(fileName);
					if (!success)
					{
						CheckWin32Error();
					}
				}
				else
				{
					throw new System.ComponentModel.Win32Exception(lastError);
				}
			}
		}

		/// <summary>
		/// DirectoryGetFiles equivalent
		/// </summary>
		/// <param name="path">path parameter</param>
		/// <returns>A files array</returns>
		public static string[] GetFiles(string path)
		{
			return FileUtils.GetFiles(path, null);
		}

		/// <summary>
		/// DirectoryGetFiles equivalent
		/// </summary>
		/// <param name="path">path parameter</param>
		/// <param name="searchPattern">searchPattern parameter</param>
		/// <returns>A files array</returns>
		public static string[] GetFiles(string path, string searchPattern)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path == String.Empty)
			{
				throw new ArgumentException("path");
			}

			// The directory is checked first, so a missing path throws DirectoryNotFoundException
			// instead of giving an empty list.
			if(!IsDirectoryExists(path))
			{
				throw new DirectoryNotFoundException(path);
			}

			// The pattern "*." means names without an extension. It is answered by filtering the
			// full file list instead of being passed to FindFirstFileW.
			if (searchPattern == @"*.")
			{
				return GetFilesWithoutExtension(path);
			}

			ArrayList names = new ArrayList();
			// The prefixed path is used only for the search, and each name found is combined with
			// the caller's own path. A null or empty pattern lists everything with "*".
			string realSearchPattern = System.IO.Path.Combine(ConvertToUnlimitPath(NormalizeSeparator(path)), searchPattern == null || searchPattern == String.Empty ? "*" : searchPattern); 
			WIN32_FIND_DATA findData;
			IntPtr findFile = findFirstFileW(realSearchPattern, out findData);
			if (IsValdFindFileHandle(findFile))
			{
				try 
				{ 
					do
					{ 
						// continue inside the do-while jumps to the while test, so FindNextFileW
						// still advances past skipped empty, '.', '..' and directory entries.
						if (findData.cFileName == String.Empty || (findData.cFileName == "." ) || (findData.cFileName == "..") || (findData.dwFileAttributes & System.IO.FileAttributes.Directory) != 0)
						{
							continue; 
						}
						names.Add(System.IO.Path.Combine(path, findData.cFileName)); 
					}  
					while(findNextFileW(findFile, out findData)); 
				} 
				finally 
				{ 
					// The handle is closed even if building the list throws.
					FindClose(findFile);
				} 
			}

			// When nothing matches, or FindFirstFileW fails, the result is an empty array, not
			// null.
			return (string[])names.ToArray(typeof(string));
		}

		/// <summary>
		/// Reads file entries in directory and calls function.
		/// </summary>
		/// <param name="path">path parameter</param>
		/// <param name="filenamePatternToDelete">filenamePatternToDelete parameter</param>
		public static void DeleteAllFileEntiresFromTree(string path, string filenamePatternToDelete)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path == String.Empty)
			{
				throw new ArgumentException("path");
			}

			if (filenamePatternToDelete == null)
			{
				throw new ArgumentNullException("filenamePatternToDelete");
			}

			if (filenamePatternToDelete == String.Empty)
			{
				throw new ArgumentException("filenamePatternToDelete");
			}

			if(!IsDirectoryExists(path))
			{
				throw new DirectoryNotFoundException(path);
			}

			// Matching files of this directory are deleted before descending. This method removes
			// only files, never the directories themselves, and each recursion level checks its
			// directory again.
			foreach(string file in FileUtils.GetFiles(path, filenamePatternToDelete))
			{
				FileUtils.DeleteFile(file);
			}

			foreach(string directoryName in FileUtils.GetDirectories(path))
			{
				FileUtils.DeleteAllFileEntiresFromTree(directoryName, filenamePatternToDelete);
			}
		}

		/// <summary>
		/// Checl directory existence
		/// </summary>
		/// <param name="directoryName">directoru to test</param>
		/// <returns>true if exist, else false</returns>
		public static bool IsDirectoryExists(string directoryName)
		{
			// NormalizeSeparator rejects null and empty names, since this method has no checks of
			// its own.
			directoryName = NormalizeSeparator(directoryName);

			WIN32_FIND_DATA findData;
			// Appending '\*' makes FindFirstFileW look inside the directory: "C:\data" becomes
			// "C:\data\*", while "C:\data\" gets only "*".
			string directoryFiles = directoryName[directoryName.Length - 1] != System.IO.Path.DirectorySeparatorChar
				? directoryName + new String(System.IO.Path.DirectorySeparatorChar, 1) + "*"
				: directoryName + "*";

			IntPtr findFile = findFirstFileW(ConvertToUnlimitPath(directoryFiles), out findData);
			if (!IsValdFindFileHandle(findFile))
			{
				int lastError = Marshal.GetLastWin32Error();
				// Only a missing path gives false; any other failure code throws Win32Exception.
				if(lastError != ERROR_PATH_NOT_FOUND)
				{
					throw new System.ComponentModel.Win32Exception(lastError);				
				}

				return false;
			}
			else
			{
				FileUtils.FindClose(findFile);
				return true;
			}
		}

		/// <summary>
		/// DirectoryGetDirectories equivalent
		/// </summary>
		/// <param name="path">path parameter</param>
		/// <returns>A directories array</returns>
		public static string[] GetDirectories(string path)
		{
			return FileUtils.GetDirectories(path, null);
		}

		/// <summary>
		/// DirectoryGetDirectories equivalent
		/// </summary>
		/// <param name="path">path parameter</param>
		/// <param name="searchPattern">searchPattern parameter</param>
		/// <returns>A directories array</returns>
		public static string[] GetDirectories(string path, string searchPattern)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path == String.Empty)
			{
				throw new ArgumentException("path");
			}

			if(!IsDirectoryExists(path))
			{											   
				throw new DirectoryNotFoundException(path);
			}

			// For "*." the call goes to the overload without a pattern, so every subdirectory is
			// listed.
			if (searchPattern == @"*.")
			{
				return GetDirectories(path);
			}

			ArrayList names = new ArrayList();
			string realSearchPattern = System.IO.Path.Combine(ConvertToUnlimitPath(NormalizeSeparator(path)), searchPattern == null || searchPattern == String.Empty ? "*" : searchPattern);
			WIN32_FIND_DATA findData;
			IntPtr findFile = findFirstFileW(realSearchPattern, out findData);
			if (IsValdFindFileHandle(findFile))
			{
				try 
				{ 
					do
					{ 
						// Only entries with the directory bit set are kept, the reverse of the
						// file listing; "." and ".." are skipped.
						if ((findData.cFileName == ".") || (findData.cFileName == "..") || (findData.dwFileAttributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
						{
							continue;
						}
						names.Add(System.IO.Path.Combine(path, findData.cFileName)); 
					}  
					while(findNextFileW(findFile, out findData)); 
				} 
				finally 
				{ 
					FindClose(findFile); 
				} 
			}

			return (string[])names.ToArray(typeof(string));
		}

		private static string[] GetFilesWithoutExtension(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path == String.Empty)
			{
				throw new ArgumentException("Argument 'path' contains empty string");
			}

			ArrayList names = new ArrayList();
			// Every file is listed and kept only if Path.GetExtension is empty: "a\readme" stays,
			// "a\readme.txt" does not.
			foreach(string file in GetFiles(path))
			{
				if (System.IO.Path.GetExtension(file) == String.Empty)
				{
					names.Add(file);
				}
			}

			return (string[])names.ToArray(typeof(string));
		}

		private static string NormalizeSeparator(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path == String.Empty)
			{
				throw new ArgumentException("path");
			}

			// '/' becomes '\' because the prefix checks look for backslashes and a \\?\ path takes
			// no forward slashes.
			return path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
		}

		private static string ConvertToUnlimitPath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			if (path == String.Empty)
			{
				throw new ArgumentException("path");
			}

			// The prefix takes a full path only, so a relative path stays as it is.
			if (path.IndexOf(m_extendLimitPrefix) == 0 || path.IndexOf(m_extendUNCLimitPrefix) == 0 || !System.IO.Path.IsPathRooted(path))
			{
				return path;
			}

			// A rooted path that does not start with two backslashes is a drive path, so "C:\x"
			// becomes "\\?\C:\x".
			if (path.IndexOf(@"\\") != 0)
			{
				return m_extendLimitPrefix + path;
			}

			// Substring(2) drops the leading "\\", so "\\srv\share" becomes "\\?\UNC\srv\share".
			return m_extendUNCLimitPrefix + path.Substring(2, path.Length - 2);
		}
	}
}
