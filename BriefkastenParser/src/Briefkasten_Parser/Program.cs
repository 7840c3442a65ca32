/*
 * Connects a KSClient built from "applet.jar", waits for Enter, then logs in. Every incoming token
 * is split on NUL characters and dispatched by its first field: it reports a login, answers
 * certain messages with "/m +", and shows mailbox contents.
 */
using KNLib;
using System;
using System.Windows.Forms;

namespace Briefkasten_Parser
{
    internal class Program
    {
        private static void Main()
        {
            Application.EnableVisualStyles();
            Console.Title = "Briefkasten Parser";
            var Applet = new Applet("applet.jar");
            var KSC = new KSClient(Applet);
            KSC.OnTokenReceived += KSC_OnTokenReceived;
            KSC.Connect(default(ChatSystem));
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("<ENTER> Knuddes Login");
            Console.ReadLine();
            KSC.Login("", "", "");
        }

        private static void KSC_OnTokenReceived(KSClient KSC, string packet)
        {
            var Pac = packet.Split('\0');
            switch (Pac[0])
            {
                case "u":
                    {
                        Console.WriteLine("Erfoglreich eingeloggt.");
                        break;
                    }
                case "r":
                    {
                        // A token with fewer than five fields throws IndexOutOfRangeException
                        // here, and this handler does not catch it.
                        if (Pac[4].Contains("hat dir gerade"))
                            KSC.SendMessage("/m +");
                        break;
                    }
                case "k":
                    {
                        // Field 20 is handed to MailBox, which parses it and shows one dialog per
                        // entry.
                        if (Pac[1].Contains("Briefkasten"))
                            new MailBox(Pac[20]).Show();
                        break;
                    }
            }
        }
    }
}
