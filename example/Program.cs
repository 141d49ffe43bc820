// The start: does what the phone head does (see Head), shows the first screen, then hands each
// line of standard input to the phone until `quit`, the end of the input or the app closing itself.
using System;

namespace example
{
	static class Program
	{
		static void Main()
		{
			Head.Start();
			Console.WriteLine(Phone.Phone.Screen);
			string line;
			while (!Head.Closed && (line = Console.ReadLine()) != null)
			{
				if (Console.IsInputRedirected)
					Console.WriteLine("> " + line);
				if (!Phone.Phone.Command(line))
					break;
			}
		}
	}
}
