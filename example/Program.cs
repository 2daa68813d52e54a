/*
 * Opens an Active reader on a port, optionally configured, and prints each tag read until Enter.
 */
using System;
using FenteNor.Reader;

// Usage: example <port number> [configuration byte]
int port = int.Parse(args[0]);
Active reader = args.Length > 1 ? new Active(port, (char)int.Parse(args[1])) : new Active(port);
reader.TagData += (source, e) => Console.WriteLine($"tag {e.TagDataString}, battery {(e.BatteryOK ? "OK" : "low")}");
Console.ReadLine();
