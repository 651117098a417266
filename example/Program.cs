// The start: builds the arena scene, reads typed device input (one command a line, from standard
// input or the file named on the command line) and prints the screen after each wait.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

var scene = new ArenaScene();
TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) { continue; }
    string error = Run(words);
    if (error != null) { Console.WriteLine($"error: {error}: {line}"); }
}

string Run(string[] words)
{
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    int player = -1;
    if ((words[0] == "move" || words[0] == "charge") && (words.Length < 2 || !int.TryParse(words[1], out player) || player < 0 || player >= scene.devices.Count))
    {
        return "no such player";
    }
    try
    {
        switch (words[0])
        {
            case "join" when words.Length == 1:
                return scene.Join() == null ? "join refused: joining is off or four players are in" : null;
            case "move" when words.Length == 4:
                scene.Move(player, Number(2), Number(3));
                return null;
            case "charge" when words.Length == 3 && (words[2] == "1" || words[2] == "0"):
                scene.Charge(player, words[2] == "1");
                return null;
            case "key" when words.Length == 3 && "WASD".Contains(words[1]) && words[1].Length == 1 && (words[2] == "1" || words[2] == "0"):
                var keyboard = UnityEngine.InputSystem.Keyboard.current;
                var key = words[1] == "W" ? keyboard.wKey : words[1] == "A" ? keyboard.aKey : words[1] == "S" ? keyboard.sKey : keyboard.dKey;
                key.isPressed = words[2] == "1";
                return null;
            case "wait" when words.Length == 2:
                EngineLoop.Run(Number(1));
                Console.WriteLine(scene.Screen());
                return null;
        }
    }
    catch (FormatException) { }
    return "cannot read the line";
}
