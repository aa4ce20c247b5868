/*
 * Serves requests from a browser extension over native messaging: OnMessage parses one JSON
 * request, picks an operation from its "method" field and sends the reply through SendMessage,
 * which writes a length-prefixed UTF-8 JSON message to standard output. Most operations take their
 * path from the "_path" property of a "node" object; copy and move read "src" and "dst" instead.
 * Most operation failures are caught and returned as an {"error": "method => message"} object. The
 * isInstalled and queryLimits requests also depend on the license singleton's HasPremiumAddon
 * flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileAccessNativeMessaging
{
	/// Messaging API documented at http://developer.chrome.com/extensions/messaging.html#native-messaging
	class FileAcces
	{

		internal void OnMessage(string json)
		{
			// Empty input gets no reply. Text that is not valid JSON, a request without a method
			// and an unmatched method name also get none.
			if (string.IsNullOrEmpty(json)) return;

			JObject jsonObj = null;
			try {
				jsonObj = JObject.Parse(json);
			}catch(JsonReaderException )
			{
				return;
			}

			// The "method" key is found case-insensitively. A missing key becomes an empty string,
			// which takes the empty first branch and sends nothing.
			var method = jsonObj?.GetValue("method", StringComparison.InvariantCultureIgnoreCase)?.ToString() ?? string.Empty;
			JObject result = new JObject();

			if (string.IsNullOrEmpty(method)){
			} else
				if (String.Compare(method, "isInstalled", true) == 0)
				{
					string bstrVersion = jsonObj["version"]?.ToString() ?? string.Empty;
					// Each character that is not a digit or a dot becomes a dot. "10.0b1" becomes
					// "10.0.1" and parses, but "10.0-beta" becomes "10.0....." and fails TryParse.
					bstrVersion = Regex.Replace(bstrVersion, "[^\\d\\.]", ".");
					bool installed = false;
					if (!string.IsNullOrEmpty(bstrVersion))
					{
						Version xpiVersion;
						if (Version.TryParse(bstrVersion, out xpiVersion))
						{
							var nmVersion = Assembly.GetExecutingAssembly().GetName().Version;
							// Only the major numbers have to match, so extension 10.2 with a host
							// assembly of version 10.0.x counts as installed.
							installed = nmVersion.Major == xpiVersion.Major;
						}
					}
					// A reply is sent only when the check passes. Otherwise no message is written
					// at all, rather than installed=false.
					installed = installed && CommonLicenseManager.Instance.HasPremiumAddon;
					if (installed)
					{
						result = new JObject(new JProperty("installed", installed));
						SendMessage(result);
					} else
					{
					}
				}
				else if (String.Compare(method, "queryLimits", true) == 0)
				{
					result = QueryLimits();
					SendMessage(result);
				}
				else
				{
					var node = (JObject)jsonObj["node"];
					var path = node?.GetValue("_path")?.ToString();
					switch (method)
					{
						case "node_exists":
							// path can refer to either a file or a directory
							var exists = Directory.Exists(path) || File.Exists(path);
							result = new JObject(new JProperty("exists", exists));
							SendMessage(result);
							break;

						case "node_isDir":
							var isdir = false;
							try
							{
								// GetAttributes throws for a missing path, so a missing node
								// produces an error reply instead of isDir false.
								isdir = ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory);
								result = new JObject(new JProperty("isDir", isdir));
								SendMessage(result);
							}
							catch (Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "node_isWritable":
							var writable = false;
							// A missing path or a directory reports writable false without an
							// error. For an existing file, only the ReadOnly attribute is checked.
							if (File.Exists(path))
							{
								try
								{
									var attributes = File.GetAttributes(path);
									writable = ((attributes&FileAttributes.ReadOnly) != FileAttributes.ReadOnly);
									result = new JObject(new JProperty("isWritable", writable));
									SendMessage(result);
								}
								catch (Exception e)
								{
									SendErrorMessage(method, e.Message);
								}
							}
							else
							{
								result = new JObject(new JProperty("isWritable", writable));
								SendMessage(result);
							}
							break;

						case "node_isReadable":
							// Readable here only means that a file exists at the path, so a
							// directory reports false.
							result = new JObject(new JProperty("isReadable", File.Exists(path)));
							SendMessage(result);
							break;

						case "readTextFile":
							try
							{
								var data = ReadTextFile(path);
								result = new JObject(new JProperty("data", data));
								SendMessage(result);
							}
							catch (Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "writeTextFile":
							try
							{
								// On success the reply is the empty object created above, {}.
								var data = jsonObj.GetValue("data").ToString();
								WriteTextFile(path, data, false);
								SendMessage(result);
							}
							catch (Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "appendTextFile":
							try
							{
								var data = jsonObj.GetValue("data").ToString();
								// This is the same as writeTextFile except that it appends, and
								// StreamWriter still creates the file if it does not exist.
								WriteTextFile(path, data, true);
								SendMessage(result);
							}
							catch (Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "getNodesInDir":
							try
							{
								// The filter ":is_dir" lists subfolders only. Any other value,
								// null included, also lists files.
								String filter = jsonObj.GetValue("filter")?.ToString();
								JArray array = GetChildren(path, filter);

								result = new JObject( new JProperty("nodes", array));
								SendMessage(result);
							}
							catch(Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "getLogicalDrives":
							try
							{
								// The reply reuses the "nodes" key, but it holds plain drive root
								// strings rather than objects with "_path".
								JArray array = JArray.FromObject(Directory.GetLogicalDrives());

								result = new JObject(new JProperty("nodes", array));
								SendMessage(result);
							}
							catch(Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "getDefaultDir":
							try
							{
								string name = jsonObj.GetValue("name")?.ToString();
								// An unrecognised name yields an empty path rather than an error.
								string dir = GetDefaultDir(name);
								SendMessage(new JObject(new JProperty("node", new JObject (new JProperty("_path", dir)))));
							}
							catch (Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "makeDirectory":
							try
							{
								// CreateDirectory also creates missing parent folders, and it
								// succeeds when the directory already exists.
								Directory.CreateDirectory(path);

								SendMessage(result);
							}
							catch(Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "node_copyTo":
							try
							{
								var sourceNode = (JObject)jsonObj["src"];
								var targetNode = (JObject)jsonObj["dst"];
								var sourcePath = sourceNode?.GetValue("_path")?.ToString();
								var targetPath = targetNode?.GetValue("_path")?.ToString();

								// For a folder, CopyNode copies only the files directly inside it,
								// so nested subfolders are not copied.
								CopyNode(sourcePath, targetPath);
								SendMessage(result);
							}
							catch(Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "node_moveTo":
							try
							{
								var sourceNode = (JObject)jsonObj["src"];
								var targetNode = (JObject)jsonObj["dst"];
								var sourcePath = sourceNode?.GetValue("_path")?.ToString();
								var targetPath = targetNode?.GetValue("_path")?.ToString();

								MoveNode(sourcePath, targetPath);
								SendMessage(result);
							}
							catch(Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;

						case "node_remove":
							// RemoveNode reports failure as false rather than throwing, so no try
							// block is needed here.
							if (RemoveNode(path))
								SendMessage(result);
							else
								SendErrorMessage(method, "Cannot remove " + path);
							break;

						case "writeImageToFile":
							var imageData = (JObject) jsonObj["imageData"];
							var image = imageData.GetValue("image").ToString();
							var encoding = imageData.GetValue("encoding").ToString();
							var mimeType = imageData.GetValue("mimeType").ToString();
							// Only base64 is accepted, and it is compared case-insensitively.
							if (String.Compare(encoding, "base64", true) != 0 )
							{
								SendErrorMessage(method, "Unsupported encoding " + encoding);
								break;
							}
							string extension = null;
							switch (mimeType)
							{
								case "image/png":
									extension = ".png";
									break;
								case "image/jpg":
									extension = ".jpg";
									break;
								default:
									SendErrorMessage(method, "Unsupported MIME type " + mimeType);
									// Returning leaves OnMessage, which has the same effect as
									// break because nothing follows the switch.
									return;
							}
							try
							{
								// The file extension is forced to match the MIME type. "shot.jpeg"
								// sent as image/jpg is saved as "shot.jpg", and "shot" sent as
								// image/png is saved as "shot.png".
								if (extension != Path.GetExtension(path))
									path = Path.ChangeExtension(path, extension);
								byte[] data = Convert.FromBase64String(image);
								File.WriteAllBytes(path, data);
								SendMessage(result);
							} catch(Exception e)
							{
								SendErrorMessage(method, e.Message);
							}
							break;
					}
				}
		}

		/// <summary>
		/// Maps a request name to a RegistrySettings folder. Unknown or null names return an empty
		/// string.
		/// </summary>
		private static String GetDefaultDir(string name)
		{
			var dir = "";
			switch (name)
			{
				case "downpath":
					dir = RegistrySettings.FolderDownloads;
					break;
				case "datapath":
					dir = RegistrySettings.FolderDatasources;
					break;
				case "logpath":
					dir = RegistrySettings.FolderLogs;
					break;
				case "savepath":
					dir = RegistrySettings.FolderMacros;
					break;
			}
			return dir;
		}

		private static void SendMessage(JObject json)
		{
			// The message is compact JSON with no indentation, and its UTF-8 byte count, not its
			// character count, forms the length prefix.
			var content = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
			using (var stdout = Console.OpenStandardOutput())
			{
				// The length is written low byte first, as the native messaging framing expects. A
				// 300-byte message (0x012C) is prefixed 0x2C 0x01 0x00 0x00.
				stdout.WriteByte((byte)((content.Length >> 0) & 0xFF));
				stdout.WriteByte((byte)((content.Length >> 8) & 0xFF));
				stdout.WriteByte((byte)((content.Length >> 16) & 0xFF));
				stdout.WriteByte((byte)((content.Length >> 24) & 0xFF));
				stdout.Write(content, 0, content.Length);
				stdout.Flush();
			}
		}

		/// <summary>
		/// Calls to Log are removed by the compiler unless DEBUG is defined, and any failure while
		/// writing the log is swallowed.
		/// </summary>
		[Conditional("DEBUG")]
		internal static void Log(String message)
		{
			try
			{
				using (var log = new StreamWriter(Path.Combine(RegistrySettings.FolderLogs, "FileAccessNativeMessaging.log"), true, Encoding.UTF8))
				{
					var entry = $"{DateTime.Now} PID:{Process.GetCurrentProcess().Id} {message}";
					log.WriteLine(entry);
					log.Close();
				}
			}
			catch (Exception)
			{
			}
		}

		private static void SendErrorMessage(String message)
		{
			var error = new JObject(new JProperty("error", message));
			SendMessage(error);
		}

		private static void SendErrorMessage(String method, String message)
		{
			// Produces text such as "readTextFile => Could not find file ...", so the extension
			// can tell which operation failed.
			SendErrorMessage($"{method} => {message}");
		}

		/** Set premium flags here; actual values are set in the extension
		 */
		private static JObject QueryLimits()
		{
			// The same keys carry the string "unlimited" in one branch and numbers in the other.
			if (CommonLicenseManager.Instance.HasPremiumAddon)
			{
				return JObject.FromObject(new {
					maxMacros = "unlimited",
					runsPerHour = "unlimited",
					maxTabs = "unlimited",
					maxPlaybackSpeed = "unlimited",
					maxTitleLength = "unlimited"
				});
			}
			else
			{
				return JObject.FromObject(new
				{
					maxMacros = 3,
					runsPerHour = 100,
					maxTabs = 3,
					maxPlaybackSpeed = 50,
					maxTitleLength = 100
				});
			}
		}

		private static String ReadTextFile(String fullPath)
		{
			using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
			using (var sr = new StreamReader(fs, Encoding.UTF8, true))
			{
				return sr.ReadToEnd();
			}
		}

		class MacroNode
		{
			/// <summary>
			/// Json.NET serializes these internal properties because JsonProperty opts them in, and
			/// it uses the given names as JSON keys.
			/// </summary>
			[JsonProperty("_path")]
			internal String Path { get; set; }
			[JsonProperty("_is_dir_int")]
			internal bool IsDir { get; set; }

			internal MacroNode(String fullPath, bool isDir)
			{
				Path = fullPath;
				IsDir = isDir;
			}
		}

		private static JArray GetChildren(String root, String filter)
		{
			var result = new List<MacroNode>();
			var rootDir = new DirectoryInfo(root);
			// Hidden and system entries are skipped. Directories come first in the result,
			// followed by files.
			var subFolders = from subFolder in rootDir.GetDirectories()
							 where (subFolder.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0
							 select subFolder;
			foreach (var subFolder in subFolders)
			{
				result.Add(new MacroNode(subFolder.FullName, true));
			}
			if (filter != ":is_dir")
			{
				var files = from file in rootDir.GetFiles("*")
						   where (file.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0
						   select file;

				foreach (var file in files)
				{
					result.Add(new MacroNode( file.FullName, false));
				}

			}
			return JArray.FromObject(result);
		}

		private static void WriteTextFile(String path, String data, bool append)
		{
			// The parent folder is created first, so writing to a path in a missing folder
			// succeeds. A bare file name has an empty directory part, and CreateDirectory throws
			// on that, so the caller reports an error.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var writer = new StreamWriter(path, append, Encoding.UTF8))
			{
				writer.Write(data);
			}
		}

		static private void CopyNode(String sourcePath, String targetPath)
		{
			// If the path is a folder, then create the target folder and copy the files in it to the target destination.
			if ((File.GetAttributes(sourcePath) & FileAttributes.Directory) == FileAttributes.Directory)
			{
				Directory.CreateDirectory(targetPath);
				if (Directory.Exists(sourcePath))
				{
					string[] files = Directory.GetFiles(sourcePath);
					foreach (string file in files)
					{
						string name = Path.GetFileName(file);
						string dest = Path.Combine(targetPath, name);
						// Existing files at the target are overwritten, and only top-level files
						// are copied.
						File.Copy(file, dest, true);
					}
				}
			}
			// If the path is a file, then just copy directly to the target destination.
			else
			{
				// The target's parent folder is created, and an existing target file is
				// overwritten.
				Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
				File.Copy(sourcePath, targetPath, true);
			}
		}

		static private void MoveNode(String sourcePath, String targetPath)
		{
			// If the path is a folder, then move the whole folder to the target destination.
			if ((File.GetAttributes(sourcePath) & FileAttributes.Directory) == FileAttributes.Directory)
			{
				// The whole folder tree moves in one call.
				Directory.Move(sourcePath, targetPath);
			}
			// If the path is file, then just move directly to the target destination.
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
				// File.Move here has no overwrite option, so an existing target makes it throw,
				// and the caller reports that as an error.
				File.Move(sourcePath, targetPath);
			}
		}

		static private bool RemoveNode(String path)
		{
			FileAttributes attributes;
			try
			{
				// A path that does not exist, or cannot be read, counts as a failed removal.
				attributes = File.GetAttributes(path);
			} catch
			{
				return false;
			}
			// If the path is readonly ,do nothing.
			if ( (attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				return false;
			// If the path is file, then just remove.
			if (File.Exists(path))
			{
				try
				{
					var file = new FileInfo(path);
					file.Delete();
				} catch
				{
					return false;
				}
			}
			// If the path is folder, then remove all the folder and sub files in it.
			else if (Directory.Exists(path))
			{
				try
				{
					var directory = new DirectoryInfo(path);
					// The true argument deletes all contents recursively.
					directory.Delete(true);
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

	}
}
