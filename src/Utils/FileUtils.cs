/*
 * Manages the files a guide-building host works with: a preview directory under the user's roaming
 * application data folder, a temp folder inside it, lookup of relative paths against several base
 * folders, and helpers to read, write and unzip files. Callers set the public path fields (ExeDir,
 * SourceDir, SourceName and others) first. PreviewDir creates its directory only when it is first
 * read, and PreviewSWF, TempDir and temp-based lookups all go through it. The zip helpers use
 * SharpZipLib and read each entry into memory through ReadFully. Most failures are caught and
 * printed or logged, and the method returns null or does nothing instead of throwing.
 */
namespace Adobe.Flash.Container.Utils {
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Text;
	using ICSharpCode.SharpZipLib.Zip;
	
	public class FileUtils {
		public const string PREVIEW_NAME 	= "tmpPreview";

		private const int FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
		private const int FILE_ATTRIBUTE_NORMAL    = 0x00000080;
		private const int MAX_PATH_LEN             = 256;
		
		public string 	SwfPath;
		public string 	ExeDir;
		public string	SourceDir;
		public string	SourceName;
		public string	ExternalFilePath;
		public string 	RepositoryFilePath;
		public string	SavePath;
		public string	DesignerDir;
		
		private string m_sGuideBuilderAppDataDir;
		private string m_sPreviewDir;
		private string m_sTempDir;

		public static string DebugDir {
			get {
				// Rebuilt on every read from the roaming application data folder. The fixed tail
				// is written with backslashes inside the string literal.
				return new DirectoryInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName + Path.DirectorySeparatorChar +
					"Adobe\\Designer\\plugins\\GuideBuilder";
			}
		}
		
		public string GuideBuilderAppDataDir {
			get {
				if(m_sGuideBuilderAppDataDir == null) {
					// Cached on first read, so this instance keeps the same folder for its whole
					// lifetime.
					m_sGuideBuilderAppDataDir = FileUtils.DebugDir;
				}
				
				return m_sGuideBuilderAppDataDir;
			}
		}
		
		/// <summary>
		/// Called only from the PreviewDir getter while it holds the lock. The base name is
		/// SourceName, or "preview" when SourceName is null, placed under GuideBuilderAppDataDir.
		/// </summary>
		private void initPreviewDir() {
			string		previewDir		= "";
			string		dirName			= "preview";

			if(SourceName != null) {
				dirName = SourceName;
			}
			
			dirName = GuideBuilderAppDataDir + Path.DirectorySeparatorChar + dirName;
			
			// Find a preview directory name that is not in use yet
			if(!GuideTool.isDebug()) {
				// Outside debug mode this appends .0, .1, … and takes the first suffix with no
				// existing directory. For example, if form.0 and form.1 exist, form.2 is chosen,
				// so each instance gets a fresh directory. In debug mode the bare name is reused
				// across runs.
				int		i		= 0;
			
				while(true) {
					previewDir = dirName + "." + i.ToString();
					i++;
					
					if(!Directory.Exists(previewDir)) {
						break;
					}
				}
			} else {
				previewDir = dirName;
			}
			
			if(!Directory.Exists(previewDir)) {
				Directory.CreateDirectory(previewDir);
			}
			
			// The cache is set before copying, so if the copy below throws, later reads return
			// this directory without retrying the copy.
			PreviewDir = previewDir;
			
			// Copy over the required flash files to the preview directory
			DirectoryInfo	fdir		= new DirectoryInfo(ExeDir + "\\bin");
			// Copies the top-level files of ExeDir\bin into the preview directory, not its
			// subdirectories. This throws if that folder is missing.
			FileInfo[]		files		= fdir.GetFiles();
			
			foreach(FileInfo f in files) {			
				FileInfo f1 = new FileInfo(previewDir + "/" + f.Name);
				
				if(!f1.Exists) {
					f.CopyTo(f1.FullName);
				} else {
					// An existing copy is replaced only when the source file is newer, so a reused
					// debug directory picks up changed files.
					if(f.LastWriteTime > f1.LastWriteTime) {
						f1.Delete();
						f.CopyTo(f1.FullName);
					}
				}
			}
		}
		
		/// <summary>
		/// With allDirs set, every subdirectory of GuideBuilderAppDataDir is deleted, including
		/// preview folders made by other instances. Otherwise only this instance's preview
		/// directory is deleted.
		/// </summary>
		public void deletePreviewDir(bool allDirs) {
			try {
				if(allDirs) {
					String[] dirs = Directory.GetDirectories(GuideBuilderAppDataDir);
						
					foreach(String dir in dirs) {
						Directory.Delete(dir, true);
					}
				} else {
					if((m_sPreviewDir != null) && (Directory.Exists(m_sPreviewDir))) {
						Directory.Delete(m_sPreviewDir, true);
					}			
				}
				
				// Clearing the cache makes the next PreviewDir read create a new directory. If a
				// delete throws, this line is skipped and the old path stays cached.
				m_sPreviewDir = null;
			} catch(Exception e) {
				GuideTool.writeDebug("Error: Delete preview directory");
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.ToString());
			}
		}
		
		public string PreviewDir {
			// Setting null forces the directory to be created again on the next read.
			set { m_sPreviewDir = value; }	
			
			get {
				// The lock makes concurrent first readers create only one directory between them.
				// The return value is read outside the lock.
				lock(this) {
					if(m_sPreviewDir == null) {
						initPreviewDir();
					}
				}
				
				return m_sPreviewDir;
			}
		}
		
		public string PreviewSWF {
			get {
				// For example, a preview directory ending in form.0 gives form.0\tmpPreview.swf.
				// Reading this property creates the preview directory if needed.
				return PreviewDir + 
						Path.DirectorySeparatorChar + 
						PREVIEW_NAME + ".swf";			
			}	
		}
		
		public string TempDir {
			get {
				if(m_sTempDir == null) {
					// On first read, any existing temp folder and its contents are deleted, which
					// clears leftovers when debug mode reuses a preview directory. The folder
					// itself is not created here.
					m_sTempDir = PreviewDir + Path.DirectorySeparatorChar+ "temp";
					
					if(Directory.Exists(m_sTempDir)) {
						Directory.Delete(m_sTempDir, true);
					}
				}
				
				return m_sTempDir;
			}
		}

		public FileInfo GetResolvedFile(String path) {
			return GetResolvedFile(path, false);
		}
		
		/// <summary>
		/// A rooted path is returned as a FileInfo without checking that it exists. A relative path
		/// tries three places in order and returns the first file that exists, or null: TempDir
		/// using only the file name (when useTempDir is set), then SourceDir, then ExeDir. For
		/// example, "img/a.png" checks TempDir\a.png, SourceDir\img\a.png, then ExeDir\img\a.png.
		/// </summary>
		public FileInfo GetResolvedFile(String path, bool useTempDir) {
			try {		
				FileInfo resolvedFile = new FileInfo(path);
	
				if(!Path.IsPathRooted(path)) {
					
					if(useTempDir) {
						resolvedFile = GetAbsoluteFile(TempDir, resolvedFile.Name);
					} else {
						resolvedFile = null;
					}
					
					if((resolvedFile == null) || (!resolvedFile.Exists)) {
						resolvedFile = GetAbsoluteFile(SourceDir, path);
					}
					
					if(!resolvedFile.Exists) {
						resolvedFile = GetAbsoluteFile(ExeDir, path);
					}
					
					if(!resolvedFile.Exists) {
						resolvedFile = null;
					}
				}
				
				return resolvedFile;
			} catch(Exception e) {
				GuideTool.writeDebug("Error: getResolvedFile: " + path);
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.StackTrace);
				if(e.InnerException != null) {
					GuideTool.writeDebug(e.InnerException.StackTrace);
				}
			}
			
			return null;
		}
		
		public void ExtractThumbnails(FileInfo swcFile) {
			// Only existing files whose extension is exactly ".swc" are handled. Files sitting
			// directly in the archive's thumbnails folder are extracted flat into
			// ExeDir\swf\thumbnails.
			if((swcFile != null) && (swcFile.Exists) && (swcFile.Extension.Equals(".swc")))
			{
				DirectoryInfo temp = new DirectoryInfo(ExeDir + Path.DirectorySeparatorChar + "swf\\thumbnails");

				UnzipPath(swcFile.FullName, "thumbnails", temp.FullName);
			}
		}
		
		/// <summary>
		/// A rooted second argument overrides the base. For example, ("C:\a", "D:\b.txt") gives
		/// D:\b.txt, while ("C:\a", "b.txt") gives C:\a\b.txt.
		/// </summary>
		public static FileInfo GetAbsoluteFile(String basePath, String relativePath) {
			if(Path.IsPathRooted(relativePath)) {
				return new FileInfo(relativePath);
			} else {
				return new FileInfo(basePath + Path.DirectorySeparatorChar + relativePath);
			}
		}
		
		/// <summary>
		/// With no base, only the file name is returned. A path that is not rooted is returned
		/// unchanged.
		/// </summary>
		public static string GetRelativeFileName(String baseDir, String absoluteFile) {
			if((baseDir == null) || (baseDir.Length == 0)) {
				FileInfo fileInfo = new FileInfo(absoluteFile);
				return fileInfo.Name;
			}

			if(!Path.IsPathRooted(absoluteFile)) {
				return absoluteFile;
			}

			// Both paths are split into segments after trimming separators from the ends. The
			// segments are then compared case-insensitively from the start.
			String[] bDirs = baseDir.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
            String[] fDirs = absoluteFile.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);

			// count matching directories
			int i = 0;

			for (i = 0; i < Math.Min(bDirs.Length, fDirs.Length); i++) {
				if (!bDirs[i].ToLower().Equals(fDirs[i].ToLower()))
					break;
			}

			// no match at all?
			if(i == 0) {
				// No shared first segment (for example, different drives) means no relative form
				// exists, so the input is returned as is.
				return absoluteFile;
			}

			StringBuilder sb = new StringBuilder();

			// add number of ".."'s required to reach common ancestor
			for(int j=i;j<bDirs.Length;j++) {
				if (j > i)
					sb.Append(Path.DirectorySeparatorChar);

				sb.Append("..");
			}

			// For a file directly in the base, such as C:\a and C:\a\x.txt, this gives ".\x.txt",
			// which is trimmed below to "x.txt". When the file equals the base, the result stays
			// ".".
			if (sb.Length == 0)
				sb.Append(".");

			// append trailing segment
			for(int j=i;j<fDirs.Length;j++) {
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(fDirs[j]);
			}

			// remove leading "./"
			if (sb.Length >= 2 && sb[0] == '.' && sb[1] == Path.DirectorySeparatorChar)
				sb.Remove(0,2);

			if(sb.Length == 0) {
				return null;
			} else {
				return sb.ToString();
			}
		}
		
		/// <summary>
		/// Reads the stream to its end and returns exactly the bytes read. The buffer starts at
		/// initialLength, or at 32768 when that is below 1 (as for an unknown size of -1), and
		/// doubles whenever it fills.
		/// </summary>
		public static byte[] ReadFully(Stream stream, long initialLength) {
			if(initialLength < 1)
		    {
		        //guess at 32k
		        initialLength = 32768;
		    }

		    byte[] buffer = new byte[initialLength];
		    int read = 0;

		    int chunk;
		    while( (chunk = stream.Read(buffer, read, buffer.Length - read)) > 0 ) {
		        read += chunk;

		        // If we've reached the end of our buffer, check to see if there's
		        // any more information
		        if(read == buffer.Length) {
		            // A full buffer may mean the stream is done, so one byte is probed. If it is
		            // the end, the buffer is returned as it is, already exact in size. For
		            // example, a 5-byte stream with initialLength 4 reads 4 bytes, probes the 5th,
		            // grows to 8, and is then shrunk to 5.
		            int nextByte = stream.ReadByte();

		            // End of stream? If so, we're done
		            if(nextByte == -1) {
						return buffer;
					}

		            // Nope. Resize the buffer, put in the byte we've just
		            // read, and continue
		            byte[] newBuffer = new byte[buffer.Length*2];
		            Array.Copy(buffer, newBuffer, buffer.Length);
		            newBuffer[read]=(byte)nextByte;
		            buffer = newBuffer;
		            read++;
		        }
		    }
		    // Buffer is now too big. Shrink it.
		    byte[] ret = new byte[read];
		    Array.Copy(buffer, ret, read);
		    return ret;	
		}
		
		public static void WriteFileContents(String path, String contents) {
			// Does nothing when the path or the contents is null or empty. Otherwise it creates
			// missing parent folders and overwrites the file as UTF-8 without a byte order mark.
			// WriteLine adds a line terminator after the contents.
			if((path != null) && (path.Length > 0) && (contents != null) && (contents.Length > 0)) {
				FileInfo fileInfo = new FileInfo(path);
				
				if(!fileInfo.Directory.Exists) {
                    fileInfo.Directory.Create();
                }
				
				TextWriter writer = new StreamWriter(path, false, new UTF8Encoding());
				writer.WriteLine(contents);
				writer.Close();
			}
		}
		
		public static string GetFileContents(String path) {
			if((path != null) && (path.Length > 0)) 
			{
				try {
					FileStream stream = File.OpenRead(path);
					// The encoding is detected from a byte order mark, and UTF-8 is used when none
					// is present. Any failure is printed to the console and null is returned.
					StreamReader reader = new StreamReader(stream, true);
					string s = reader.ReadToEnd();
					reader.Close();
					stream.Close();
					return s;
				} catch(Exception e) {
					Console.WriteLine(e.ToString());
				}
			}
			
			return null;
		}

		/// <summary>
		/// Returns one archive entry decoded as UTF-8. A null, empty or missing archive path gives
		/// null. Any exception while opening or reading is printed and also leaves null. The
		/// archive is always closed.
		/// </summary>
		public static string GetZippedFileContents(string path, string zipPath) {
			string	contents = null;
			
			if(path == null || path.Length == 0) {
				return null;
			}
			
			ZipFile		zipFile		= null;
			try {
				if(!File.Exists(path)) {
					return null;
				}
				
				zipFile					= new ZipFile(path);
				ZipEntry	entry		= zipFile.GetEntry(zipPath);
				Stream		istream		= zipFile.GetInputStream(entry);
				byte[]		bytes		= ReadFully(istream, entry.Size);
				UTF8Encoding encoding	= new UTF8Encoding();
				contents = encoding.GetString(bytes);
			} catch(Exception e) {
				Console.WriteLine(e.ToString());
			}
			finally {
				if(zipFile != null) {
					zipFile.Close();
				}
			}
			
			return contents;
		}

		public static void UnzipAll(String zipFile, String destPath) {
			if(zipFile == null || zipFile.Length == 0) {
				return;
			}
			
			if (!File.Exists(zipFile)) {
				return;
			}
			
			if(destPath == null || destPath.Length == 0) {
				// An empty destination falls back to the archive's own path.
				destPath = zipFile;
			}
			
			ZipFile zfile = null;

			try {
				zfile = new ZipFile(zipFile);
				
				// Just unzip everything first
				DirectoryInfo	zdir		= new DirectoryInfo(destPath);
				zdir.Create();
				// The trailing separator makes sure a sibling such as "out2\x" does not pass as
				// inside "out".
				string			zdirPath	= zdir.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

				foreach (ZipEntry entry in zfile)	{
					if(!entry.IsFile)	{
						continue;
					}

					// FileInfo resolves ".." segments in the entry name, so an entry that points
					// outside the output folder fails the prefix test below and is skipped.
					FileInfo		zEntryInfo	= new FileInfo(zdir.FullName + "\\" + entry.Name);
					
					// Only extract files that stay inside the output directory
					if(!zEntryInfo.FullName.StartsWith(zdirPath, StringComparison.OrdinalIgnoreCase)) {
						continue;
					}
					
					// Only extract files that don't already exist
					if(zEntryInfo.Extension.Equals(".swf") ||
						zEntryInfo.Extension.Equals(".xml") ||
						zEntryInfo.Extension.Equals(".css") ||
						zEntryInfo.Exists) {
						continue;
					}
					
					// Copy file to output directory					
					Stream		zipFileStream	= zfile.GetInputStream(entry);
					// The whole entry is loaded into memory before writing. An exception on one
					// entry ends the loop, and files written earlier stay on disk.
					byte[]		bytes       	= ReadFully(zipFileStream, entry.Size); 
					zEntryInfo.Directory.Create();

					BinaryWriter bw				= new BinaryWriter(File.Create(zEntryInfo.FullName));
					bw.Write(bytes);
					bw.Close();
				} 
			} 
			catch (Exception e) {
				Console.WriteLine(e.ToString());
			}
			finally {
				if(zfile != null) {
					zfile.Close();
				}
			}
		}
		
		/// <summary>
		/// Extracts only the files that lie directly under zipPath, flattened into destPath. Unlike
		/// UnzipAll, this overwrites existing files.
		/// </summary>
		public static void UnzipPath(String zipFile, String zipPath, String destPath) {
			if(zipFile == null || zipFile.Length == 0) {
				return;
			}
			
			if (!File.Exists(zipFile)) {
				return;
			}
			
			if(destPath == null || destPath.Length == 0) {
				destPath = zipFile;
			}
			
			ZipFile zfile = null;

			try {
				zfile = new ZipFile(zipFile);
				DirectoryInfo	zdir		= new DirectoryInfo(destPath);
				zdir.Create();

				foreach (ZipEntry entry in zfile)	{
					if(!entry.IsFile)	{
						continue;
					}
				
					FileInfo		zEntryInfo	= new FileInfo(entry.Name);
					// Only the file name is kept, so the entry's folder structure is dropped.
					zEntryInfo	= new FileInfo(zdir.FullName + Path.DirectorySeparatorChar + zEntryInfo.Name);
						
					// With zipPath "thumbnails", the entry "thumbnails/a.png" gives pn "a.png",
					// which equals its file name and passes. The entry "thumbnails/sub/b.png"
					// gives "sub/b.png" and is skipped.
					string pn =	entry.Name.Replace(zipPath + "/", "");
					
					// Only extract files that sit directly inside zipPath
					if(entry.Name.IndexOf(zipPath) != 0 || !zEntryInfo.Name.Equals(pn)) {
						continue;
					}
					
					// Copy file to output directory					
					Stream		zipFileStream	= zfile.GetInputStream(entry);
					byte[]		bytes       	= ReadFully(zipFileStream, entry.Size); 
					zEntryInfo.Directory.Create();

					BinaryWriter bw				= new BinaryWriter(File.Create(zEntryInfo.FullName));
					bw.Write(bytes);
					bw.Close();
				} 
			} 
			catch (Exception e) {
				Console.WriteLine(e.ToString());
			}
			finally {
				if(zfile != null) {
					zfile.Close();
				}
			}
		}
	} // end of class FileUtils
}
