// Stand-in for the game's log/term server (GLog's SERVER_URL: POST /lineglog/<name>.xml) and for
// Google Analytics' collect endpoint (POST /collect). Start:
//   mono GameServer.exe [--port N] [--state DIR] [--terms DIR] [--files DIR] [--log-dir DIR]
//                       [--no-gzip] [--encrypt] [--csrf-ttl SECONDS]
// Environment: GAME_SERVER_PORT, GAME_SERVER_STATE, GAME_SERVER_TERMS, GAME_SERVER_FILES,
// GAME_SERVER_LOG_DIR (the command line wins). Stops on SIGTERM, Ctrl-C or POST /_quit.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace GameServer
{
	public class Options
	{
		public int port = 18080;
		public string state_dir;		// null: memory only
		public string terms_dir;
		public string files_dir;
		public string log_dir;
		public bool gzip = true;		// gzip the answer when the request accepts it (GLog sends Accept-Encoding: gzip)
		public bool encrypt = false;	// answer as application/glog-encrypted (GLog decrypts with its Crypter)
		public int csrf_ttl = 86400;	// seconds a csrf session lives unused

		public static string Usage {
			get {
				return "usage: GameServer.exe [--port N] [--state DIR] [--terms DIR] [--files DIR] [--log-dir DIR] [--no-gzip] [--encrypt] [--csrf-ttl SECONDS]";
			}
		}

		public static Options Parse(string[] args)
		{
			var opt = new Options();
			var exe_dir = AppDomain.CurrentDomain.BaseDirectory;
			opt.terms_dir = Path.Combine(exe_dir, "terms");
			opt.files_dir = Path.Combine(exe_dir, "files");

			var env = Environment.GetEnvironmentVariable("GAME_SERVER_PORT");
			if(!string.IsNullOrEmpty(env)) opt.port = ParsePort(env);
			env = Environment.GetEnvironmentVariable("GAME_SERVER_STATE");
			if(!string.IsNullOrEmpty(env)) opt.state_dir = env;
			env = Environment.GetEnvironmentVariable("GAME_SERVER_TERMS");
			if(!string.IsNullOrEmpty(env)) opt.terms_dir = env;
			env = Environment.GetEnvironmentVariable("GAME_SERVER_FILES");
			if(!string.IsNullOrEmpty(env)) opt.files_dir = env;
			env = Environment.GetEnvironmentVariable("GAME_SERVER_LOG_DIR");
			if(!string.IsNullOrEmpty(env)) opt.log_dir = env;

			for(int ii = 0; ii < args.Length; ii++) {
				string a = args[ii];
				Func<string> next = () => {
					if(ii + 1 >= args.Length) throw new ArgumentException(a + " needs a value");
					return args[++ii];
				};
				switch(a) {
				case "--port": opt.port = ParsePort(next()); break;
				case "--state": opt.state_dir = next(); break;
				case "--terms": opt.terms_dir = next(); break;
				case "--files": opt.files_dir = next(); break;
				case "--log-dir": opt.log_dir = next(); break;
				case "--no-gzip": opt.gzip = false; break;
				case "--encrypt": opt.encrypt = true; break;
				case "--csrf-ttl": opt.csrf_ttl = int.Parse(next(), CultureInfo.InvariantCulture); break;
				case "-h":
				case "--help":
					throw new ArgumentException(Usage);
				default:
					throw new ArgumentException("unknown argument " + a + "\n" + Usage);
				}
			}
			if(opt.log_dir == null) {
				opt.log_dir = opt.state_dir ?? Path.Combine(Path.GetTempPath(), "GameServer-" + opt.port);
			}
			return opt;
		}

		static int ParsePort(string s)
		{
			int port;
			if(!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535) {
				throw new ArgumentException("bad port " + s);
			}
			return port;
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			Options opt;
			try {
				opt = Options.Parse(args);
			} catch(ArgumentException e) {
				Console.Error.WriteLine(e.Message);
				return 2;
			}
			Server server;
			try {
				server = new Server(opt);
				// signals first: once "listening" is printed, SIGTERM stops the server cleanly
				WatchSignals(server);
				server.Start();
			} catch(Exception e) {
				Console.Error.WriteLine("GameServer: cannot start: " + e.Message);
				return 1;
			}
			server.Run();
			Console.WriteLine("GameServer stopped");
			return 0;
		}

		/// <summary>
		/// SIGTERM and SIGINT through Mono.Posix's UnixSignal when it is there (Mono on Unix),
		/// Console.CancelKeyPress otherwise.
		/// </summary>
		static void WatchSignals(Server server)
		{
			Console.CancelKeyPress += (s, e) => {
				e.Cancel = true;
				server.Stop();
			};
			try {
				var asm = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
				var signum = asm.GetType("Mono.Unix.Native.Signum", true);
				var unix_signal = asm.GetType("Mono.Unix.UnixSignal", true);
				foreach(var name in new[] { "SIGTERM", "SIGINT" }) {
					var handle = (WaitHandle)Activator.CreateInstance(unix_signal, Enum.Parse(signum, name));
					var th = new Thread(() => {
						handle.WaitOne();
						server.Stop();
					});
					th.IsBackground = true;
					th.Start();
				}
			} catch(Exception) {
				// not on Mono/Unix: Ctrl-C only
			}
		}
	}
}
