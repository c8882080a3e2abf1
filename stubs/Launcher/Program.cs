// Starts the app on the stand-in device and reads the host's commands from standard input; with
// "serve FOLDER [PORT]" it is the stand-in update server instead.
using System;
using System.Linq;
using System.Threading;
using Launcher;

if (args.FirstOrDefault() == "serve") {
    using var server = new UpdateServer(args[1], args.Length > 2 ? int.Parse(args[2]) : 8443);
    Console.WriteLine($"update server: serving {args[1]} on 127.0.0.1:{server.Port}");
    Thread.Sleep(Timeout.Infinite);
}

string option(string name, string value) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault() ?? value;
var host = new Host(option("manufacturer", "Generic"), option("model", "Handheld"), option("android-id", "0123456789abcdef"),
    option("data", "device-data"), option("camera", null));
host.Start();
host.Run(Console.In);
