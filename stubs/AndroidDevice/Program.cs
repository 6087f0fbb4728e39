// Stand-in for the phone: starts the app on the stand-in host and reads commands, one per line, acting as the user and the system.
using System;
using System.Reflection;
using System.Threading;
using AndroidHost;

namespace AndroidDevice {

	public static class Program {

		private const string Help = "commands: show | tap <view> | type <view> <text> | select <view> <index> | dialog <button|item|text> | system <answer> | back"
			+ " | save <view> <file.png> | usb connect [mtp] | usb disconnect | notify <index> | wait | quit";

		// the app assembly's name may be given as the argument
		public static int Main(string[] args) {
			Device.Start(Assembly.Load(args.Length > 0 ? args[0] : "F3droid"));
			Device.WaitIdle();
			Console.Write(Device.Describe());
			Console.WriteLine(Help);
			string line;
			while( (line = Console.ReadLine()) != null ) {
				line = line.Trim();
				if( line.Length == 0 || line.StartsWith("#") )
					continue;
				Console.WriteLine("$ " + line);
				var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
				string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException(Help);
				try {
					switch( parts[0] ) {
					case "quit":
						Device.Stop();
						return 0;
					case "show": break;
					case "wait": WaitForWork(); break;
					case "tap": Device.Tap(Device.Find(Arg(1))); break;
					case "type": Device.Type(Device.Find(Arg(1)), parts.Length > 2 ? parts[2] : ""); break;
					case "select": Device.Select(Device.Find(Arg(1)), int.Parse(Arg(2))); break;
					case "dialog": Device.AnswerDialog(line.Substring(7).Trim()); break;
					case "system": Device.AnswerSystem(line.Substring(7).Trim()); break;
					case "back": Device.Back(); break;
					case "save": Device.SaveBitmap(Device.Find(Arg(1)), Arg(2)); break;
					case "usb": Device.Usb(Arg(1) == "connect", line.EndsWith(" mtp")); break;
					case "notify": Device.FireNotification(int.Parse(Arg(1))); break;
					default: throw new ArgumentException(Help);
					}
				} catch( Exception e ) when( e is ArgumentException || e is InvalidOperationException || e is FormatException ) {
					Console.WriteLine("! " + e.Message);
				}
				Device.WaitIdle(5000);
				Console.Write(Device.Describe());
			}
			Device.Stop();
			return 0;
		}

		// idle, and no pool thread runs the app's background work (a render), for at most a minute
		private static void WaitForWork() {
			var until = DateTime.UtcNow.AddMinutes(1);
			while( !(Device.WaitIdle(60000) && BusyWorkers() == 0) && DateTime.UtcNow < until )
				Thread.Sleep(50);
		}

		private static int BusyWorkers() {
			ThreadPool.GetMaxThreads(out int max, out _);
			ThreadPool.GetAvailableThreads(out int available, out _);
			return max - available;
		}
	}
}
