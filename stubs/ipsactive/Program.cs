// Stand-in for the activation tool ipsactive.exe, which talks to the licence server. It stands in
// for that server, so it always refuses: whatever the arguments, it appends one refused request to
// activation.log in its working directory, writes no licence file and contacts nothing.
using System.IO;

namespace ipsactive
{
	internal static class Program
	{
		private const string RequestBegin = " ***************************************REQUEST BEGIN***********************************************************************";
		private const string RequestEnd = " ***************************************REQUEST END***********************************************************************";

		internal static void Main(string[] args)
		{
			File.AppendAllLines("activation.log", new[] { RequestBegin, "[Error: SERVER_FAILURE_INVALID_CREDENTIALS]", RequestEnd });
		}
	}
}
