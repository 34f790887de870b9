// The example: plays the host's part for the plug-in (BepInEx loading it into the game), then takes
// one command a line from standard input until the input ends or "quit".
using System;
using Example;

var host = new Host();
Console.WriteLine("Listo. Escribe help para ver los comandos.");
while (Console.ReadLine() is { } line && host.Execute(line)) { }
