// Starts the app as the example does, on fresh storage and data folders, and uses it through the
// stand-in phone. The app keeps static state, so the tests run one after another.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
	public static class TestApp
	{
		public static string Data, Storage;

		/// <summary>Starts the app; a fresh start gets new, empty folders (the server is seeded).</summary>
		public static string Start(bool fresh = true)
		{
			if (fresh || Data == null)
			{
				var root = Path.Combine(Path.GetTempPath(), "fenravio-tests", Guid.NewGuid().ToString("N"));
				Data = Path.Combine(root, "parse");
				Storage = Path.Combine(root, "phone");
			}
			Environment.SetEnvironmentVariable("PARSE_DATA", Data);
			Phone.Phone.Out = TextWriter.Null;
			Phone.Phone.Log.Clear();
			// What a new process starts with and the app does not set again itself.
			fenravio.Models.Local.UserClassFunctions.ActiveBranch = -2;
			fenravio.Models.Remote.ProductModel.ProductDictionary.Clear();
			example.Head.Start(Storage);
			return Phone.Phone.Screen;
		}

		/// <summary>Runs phone commands, one a line, and returns the screen after the last.</summary>
		public static string Do(params string[] commands)
		{
			foreach (var command in commands)
				Phone.Phone.Command(command);
			return Phone.Phone.Screen;
		}

		/// <summary>The objects of a class as the stand-in server stores them.</summary>
		public static JArray Stored(string className)
		{
			var file = Path.Combine(Data, className + ".json");
			return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
		}
	}
}
