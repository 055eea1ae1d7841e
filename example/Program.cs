// The example start: plays the engine's part for ZalvaNo, opens the panels named on the command
// line one after another and prints which are displayed and which hidden.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using ZalvaNo;

string home = AppContext.BaseDirectory;
Loader.Instance.Init(Path.Combine(home, "save"));
GameObject window = new GameObject("Window");
AFUIManager ui = AFUIManager.GetInstance();
ui.Init("UIPanels", window.transform, ResourceManager.LoadResource, "file:///" + Path.Combine(home, "Assets") + "/");

foreach (string name in args)
{
    ui.Open(name, null);
    // A panel that is unknown, refused or dropped never opens: give up after a second of frames.
    for (int frame = 0; !ui.IsPanelDisplay(name) && frame < 100; frame++)
    {
        MonoBehaviour.RunFrame();
        Thread.Sleep(10);
    }
}

Console.WriteLine("displayed: " + string.Join(" ", args.Distinct().Where(ui.IsPanelDisplay)));
Console.WriteLine("hidden: " + string.Join(" ", args.Distinct().Where(ui.IsPanelHide)));
