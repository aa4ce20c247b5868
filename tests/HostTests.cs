/*
 * Runs the built host end to end: each request starts a new mono process, writes one
 * length-prefixed JSON message to its standard input and reads back a length-prefixed reply. Call
 * serializes an anonymous object and parses the reply, while Make and SetSetting prepare files and
 * CurrentUser registry values under the home folder before a request goes out. xUnit creates a new
 * instance for each test, so each test gets its own home, and Dispose deletes it along with
 * everything the host wrote there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FileAccessNativeMessaging.Tests
{
	/// <summary>
	/// Each test starts the built host under mono as a browser does, with HOME in a fresh folder,
	/// where Mono keeps the Documents folder and the CurrentUser registry.
	/// </summary>
	public class HostTests : IDisposable
	{
		/// <summary>
		/// Default caller argument passed on the host's command line; this caller is expected to
		/// get replies.
		/// </summary>
		private const string Chrome = "chrome-extension://cplklnmnlbnpmjogncfgfijoopmnlemp/";
		private const string QueryLimits = "{\"method\":\"queryLimits\"}";
		/// <summary>
		/// Expected reply when no licence attributes are found; it is compared as exact text, so
		/// key order and spacing matter.
		/// </summary>
		private const string FreeLimits = "{\"maxMacros\":3,\"runsPerHour\":100,\"maxTabs\":3,\"maxPlaybackSpeed\":50,\"maxTitleLength\":100}";

		/// <summary>
		/// Field initializers run once per test instance, so no two tests share a folder.
		/// </summary>
		private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose()
		{
			Directory.Delete(home, true);
		}

		/// <summary>
		/// Sends one message framed by its length and returns the framed reply, or null when there is none.
		/// </summary>
		private string Send(string message, string args = Chrome)
		{
			// The assembly path is quoted so a location with spaces stays one argument, while args
			// are appended unquoted and may split into several.
			var psi = new ProcessStartInfo("mono", "\"" + typeof(CommonConstants).Assembly.Location + "\" " + args)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
			};
			// Pointing HOME here moves both Mono's Documents folder and its CurrentUser registry
			// into the test folder.
			psi.EnvironmentVariables["HOME"] = home;
			using (var process = Process.Start(psi))
			{
				var body = Encoding.UTF8.GetBytes(message);
				try
				{
					var stdin = process.StandardInput.BaseStream;
					// The prefix is the body length as four bytes in BitConverter's machine byte
					// order; QueryLimits is 24 bytes, so on little endian it is 18 00 00 00.
					// Closing stdin then tells the host that no more input follows.
					stdin.Write(BitConverter.GetBytes(body.Length), 0, 4);
					stdin.Write(body, 0, body.Length);
					stdin.Close();
				}
				catch (IOException)
				{
					// A refused caller exits without reading.
				}
				var reply = new MemoryStream();
				// Reading all output before WaitForExit keeps the child from blocking on a full
				// pipe.
				process.StandardOutput.BaseStream.CopyTo(reply);
				process.WaitForExit();
				// No output means the host did not answer, as with an unlisted caller or a body
				// that is not JSON.
				if (reply.Length == 0)
					return null;
				var bytes = reply.ToArray();
				// The reply's own prefix must equal the remaining byte count, so exactly one reply
				// is expected per process.
				Assert.Equal(bytes.Length - 4, BitConverter.ToInt32(bytes, 0));
				return Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4);
			}
		}

		private JObject Call(object message)
		{
			var reply = Send(JsonConvert.SerializeObject(message));
			return reply == null ? null : JObject.Parse(reply);
		}

		/// <summary>
		/// Shorthand for requests whose only argument is a node object holding _path.
		/// </summary>
		private JObject Call(string method, string path)
		{
			return Call(new { method, node = new { _path = path } });
		}

		/// <summary>
		/// Parent folders are created first; a null text makes a folder at the path, any other text
		/// makes a file with that content.
		/// </summary>
		private string Make(string name, string text = null)
		{
			var path = Path.Combine(home, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (text != null)
				File.WriteAllText(path, text);
			else
				Directory.CreateDirectory(path);
			return path;
		}

		private void SetSetting(string name, string value)
		{
			// Mono's file-backed registry keeps each key as a folder holding values.xml. Writing
			// the file replaces every value in it, so only one setting exists at a time.
			var key = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "priveren", "imacros")).FullName;
			File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"{name}\" type=\"string\">{value}</value></values>");
		}

		[Fact]
		public void ListedCallersAreAnsweredAndOthersAreNot()
		{
			Assert.Equal(FreeLimits, Send(QueryLimits));
			// Also accepted: a manifest path followed by an identifier.
			Assert.Equal(FreeLimits, Send(QueryLimits, "/x/manifest.json {81BF1D23-5F17-408D-AC6B-BD6DF7CAF670}"));
			Assert.Null(Send(QueryLimits, "chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/"));
			Assert.Null(Send("queryLimits"));
		}

		[Fact]
		public void FileThatIsNoLicenceKeepsFreeLimitsAndIsInstalledUnanswered()
		{
			// The setting names a file that yields no licence attributes, so the limits stay free.
			SetSetting("LicenseKey", Make("licence.txt", "no licence"));
			Assert.Equal(FreeLimits, Send(QueryLimits));
			Assert.Null(Call(new { method = "isInstalled", version = CommonConstants.ProductVersion }));
		}

		[Fact]
		public void NodeQueriesTellFilesFoldersAndMissingPaths()
		{
			var file = Make("f.txt", "x");
			var folder = Make("d");
			var missing = Path.Combine(home, "missing");

			// A missing path counts as not existing, while node_isDir on it returns an error
			// below.
			Assert.Equal(new[] { true, true, false }, new[] { file, folder, missing }.Select(p => (bool)Call("node_exists", p)["exists"]));
			Assert.Equal(new[] { false, true }, new[] { file, folder }.Select(p => (bool)Call("node_isDir", p)["isDir"]));
			Assert.StartsWith("node_isDir => ", (string)Call("node_isDir", missing)["error"]);
			Assert.True((bool)Call("node_isWritable", file)["isWritable"]);
			// A folder is reported as not writable even though the test can create files in it.
			Assert.False((bool)Call("node_isWritable", folder)["isWritable"]);
			Assert.Equal(new[] { true, false }, new[] { file, missing }.Select(p => (bool)Call("node_isReadable", p)["isReadable"]));
		}

		[Fact]
		public void TextWrittenAndAppendedReadsBack()
		{
			var path = Path.Combine(home, "a", "b", "t.txt");
			Assert.Equal("{}", Call(new { method = "writeTextFile", node = new { _path = path }, data = "one" }).ToString(Formatting.None));
			Assert.Equal("one", (string)Call("readTextFile", path)["data"]);
			Call(new { method = "appendTextFile", node = new { _path = path }, data = "two" });
			Assert.Equal("onetwo", (string)Call("readTextFile", path)["data"]);
			Assert.StartsWith("readTextFile => ", (string)Call("readTextFile", Path.Combine(home, "missing"))["error"]);
		}

		[Fact]
		public void NodesInDirLeaveOutDotFilesAndFilterFolders()
		{
			var folder = Make("d");
			var file = Make("f.txt", "x");
			Make(".hidden", "x");
			// Each node becomes "path=isDir", so order and kind are checked in one sequence; the
			// dot file must be absent, and d comes before f.txt.
			Func<JObject, IEnumerable<string>> nodes = reply => reply["nodes"].Select(n => (string)n["_path"] + "=" + (bool)n["_is_dir_int"]);

			Assert.Equal(new[] { folder + "=True", file + "=False" }, nodes(Call("getNodesInDir", home)));
			// The ":is_dir" filter keeps only folders.
			Assert.Equal(new[] { folder + "=True" }, nodes(Call(new { method = "getNodesInDir", node = new { _path = home }, filter = ":is_dir" })));
		}

		[Fact]
		public void LogicalDrivesListTheRoot()
		{
			Assert.Contains("/", Call(new { method = "getLogicalDrives" })["nodes"].Values<string>());
		}

		[Fact]
		public void DefaultDirsLieUnderDocumentsUnlessTheRegistryNamesOne()
		{
			Func<string, string> dir = name => (string)Call(new { method = "getDefaultDir", name })["node"]["_path"];
			// With no registry values, each name maps to a subfolder of home, since Documents
			// resolves to HOME here; for example, downpath becomes home/iMacros/Downloads.
			Assert.Equal(
				new[] { "Downloads", "DataSources", "Logs", "Macros" }.Select(d => Path.Combine(home, "iMacros", d)),
				new[] { "downpath", "datapath", "logpath", "savepath" }.Select(dir));

			// A registry value replaces the default, even when it names a path that does not
			// exist.
			SetSetting("FolderMacros", "/srv/macros");
			Assert.Equal("/srv/macros", dir("savepath"));
		}

		[Fact]
		public void NodesAreMadeCopiedMovedAndRemoved()
		{
			var made = Path.Combine(home, "m", "n");
			Call("makeDirectory", made);
			Assert.True(Directory.Exists(made));

			var file = Make(Path.Combine("src", "f.txt"), "x");
			Call(new { method = "node_copyTo", src = new { _path = file }, dst = new { _path = Path.Combine(home, "copy", "f.txt") } });
			// Copying a folder copies the files inside it.
			Call(new { method = "node_copyTo", src = new { _path = Path.GetDirectoryName(file) }, dst = new { _path = Path.Combine(home, "dircopy") } });
			Assert.Equal("x", File.ReadAllText(Path.Combine(home, "copy", "f.txt")));
			Assert.Equal("x", File.ReadAllText(Path.Combine(home, "dircopy", "f.txt")));

			Call(new { method = "node_moveTo", src = new { _path = file }, dst = new { _path = Path.Combine(home, "moved", "f.txt") } });
			// Moving a whole folder works as well as moving one file.
			Call(new { method = "node_moveTo", src = new { _path = Path.Combine(home, "moved") }, dst = new { _path = Path.Combine(home, "moved2") } });
			Assert.False(File.Exists(file));
			Assert.Equal("x", File.ReadAllText(Path.Combine(home, "moved2", "f.txt")));

			Assert.Equal("{}", Call("node_remove", Path.Combine(home, "copy", "f.txt")).ToString(Formatting.None));
			Call("node_remove", Path.Combine(home, "m"));
			Assert.False(File.Exists(Path.Combine(home, "copy", "f.txt")));
			Assert.False(Directory.Exists(Path.Combine(home, "m")));

			var readOnly = Path.Combine(home, "dircopy", "f.txt");
			File.SetAttributes(readOnly, FileAttributes.ReadOnly);
			// Removal of a read-only file is refused and the file stays in place.
			Assert.Equal("node_remove => Cannot remove " + readOnly, (string)Call("node_remove", readOnly)["error"]);
			Assert.True(File.Exists(readOnly));
			// made was already deleted along with home/m, so a missing path gets the same "Cannot
			// remove" error.
			Assert.Equal("node_remove => Cannot remove " + made, (string)Call("node_remove", made)["error"]);
		}

		[Fact]
		public void ImagesLandAsPngAndOtherFormatsAreRefused()
		{
			// Arbitrary bytes that must come back unchanged after base64 decoding.
			var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
			var base64 = Convert.ToBase64String(png);
			Func<string, string, string, JObject> write = (image, encoding, mimeType) => Call(new
			{
				method = "writeImageToFile",
				node = new { _path = Path.Combine(home, "shot.dat") },
				imageData = new { image, encoding, mimeType }
			});

			write(base64, "base64", "image/png");
			// The file lands as shot.png, not shot.dat, so the extension follows the MIME type.
			Assert.Equal(png, File.ReadAllBytes(Path.Combine(home, "shot.png")));
			Assert.Equal("writeImageToFile => Unsupported encoding hex", (string)write(base64, "hex", "image/png")["error"]);
			Assert.Equal("writeImageToFile => Unsupported MIME type image/gif", (string)write(base64, "base64", "image/gif")["error"]);
			// "%" is not valid base64, so decoding fails and the error keeps the method prefix.
			Assert.StartsWith("writeImageToFile => ", (string)write("%", "base64", "image/png")["error"]);
		}
	}
}
