// Plays the host's part, and no more: links the driver to a controller, prints the entity tree
// whenever the driver adds or updates it, and hands what is typed on standard input to the
// values' setters. Usage: <address> <port>
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SOLNOTEC.Example
{
    public static class Program
    {
        private class SOLNOTECExampleOwner : ICPLLCOwner { }                             // the host side that the list is shown for

        /// <summary>
        /// Returns 2 when there are too few arguments or the port isn't an integer, 1 when Link
        /// returns false, and 0 once standard input ends.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("usage: <address> <port>");
                return 2;
            }

            var device = new SOLNOTECListButtonsDevice { ID = "modes", Name = "Modes" };
            // The list device stands apart from the driver: typed mode lines go only to it, and
            // omni is never handed it.
            var modes = new CPLLCSDKDeviceListInterlock(new SOLNOTECExampleOwner(), device, "mode") { onConsole = Console.Error.WriteLine };

            var omni = new SOLNOTECOmniLogic();
            omni.setConsole(Console.Error.WriteLine);
            omni.onException = (what, e) => Console.Error.WriteLine(what + " " + e.Message);
            omni.onError = Console.Error.WriteLine;
            // Both adds and updates print the whole tree again, so each change shows the complete
            // current state rather than a difference.
            omni.onAdd = print;
            omni.onUpdate = print;

            if (!omni.Link(args[0], port))
                return 1;

            string line;
            // ReadLine returns null at end of input, which ends the loop and leads to the driver's
            // Dispose.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();

                // The check comes after Trim, so a bare "mode" with no name isn't a mode line and
                // goes to set instead.
                if (line.StartsWith("mode "))                                             // mode <name>
                {
                    modes.setMode(line.Substring(5).Trim());
                    Console.WriteLine("current mode: " + modes.Current);
                }
                else if (line.Length > 0)
                    set(omni.Controller, line);
            }

            omni.Dispose();
            return 0;
        }

        private static void set(SOLNOTECPoolControllerDevice controller, string line)    // <part ID> <value name> <setting>
        {
            // There are at most three words, and the third keeps the rest of the line with its
            // spaces, so "light1 show Party Mode" gives the setting "Party Mode".
            var words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // A line of fewer than three words, or no controller yet, gives no part and is
            // reported by its first word. IDs are compared exactly.
            var part = words.Length < 3 || controller == null ? null : parts(controller).FirstOrDefault(p => p.ID == words[0]);
            var value = part?.Capabilities.poolPart.values.FirstOrDefault(v => v.name == words[1]);

            if (part == null)
                Console.WriteLine("no part " + words[0]);
            else if (value == null)
                Console.WriteLine($"no value {words[1]} in {part.ID}");
            else if (words[2] == "on" || words[2] == "off")
                value.onSetOn?.Invoke(words[2] == "on");
            else if (double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                value.onSetNumber?.Invoke(number);
            else
                value.onSetText?.Invoke(words[2]);
        }

        private static SOLNOTECBaseDevice[] parts(SOLNOTECPoolControllerDevice controller)
        {
            var ctrl = controller.Capabilities.poolController;
            // Controller-level parts come first, then each pool's parts in pool order, so with a
            // repeated ID the lookup in set finds the first one in that order.
            return ctrl.parts.Concat(ctrl.pools.SelectMany(p => p.Capabilities.pool.parts)).ToArray();
        }

        private static void print(SOLNOTECBaseDevice device)                             // the whole tree, in one write
        {
            // The device handed in must be the controller, because any other kind throws
            // InvalidCastException here.
            var controller = (SOLNOTECPoolControllerDevice)device;
            var ctrl = controller.Capabilities.poolController;
            var b = new StringBuilder($"controller {controller.Name} firmware {controller.FirmwareVersion} available {controller.isAvailable}\n");

            foreach (var part in ctrl.parts)
                printPart(b, "  ", part);

            foreach (var pool in ctrl.pools)
            {
                b.Append($"  pool {pool.ID} {pool.Name} available {pool.isAvailable}\n");
                foreach (var part in pool.Capabilities.pool.parts)
                    printPart(b, "    ", part);
            }

            Console.Write(b.ToString());
        }

        private static void printPart(StringBuilder b, string indent, SOLNOTECBaseDevice part)
        {
            b.Append($"{indent}part {part.ID} {part.Name} available {part.isAvailable}\n");

            foreach (var v in part.Capabilities.poolPart.values)
                b.Append($"{indent}  {v.name}: {reading(v)}\n");
        }

        private static string reading(SOLNOTECPoolPartValue v)
        {
            switch (v.kind)
            {
                case SOLNOTECPoolValueKind.OnOff: return v.isOn ? "on" : "off";
                // Units follow after a space when present, so 28.5 with units C prints "28.5 C".
                case SOLNOTECPoolValueKind.Number: return v.number.ToString(CultureInfo.InvariantCulture) + (v.units != null ? " " + v.units : "");
                // Text values, and any kind not named above, print the text reading.
                default: return v.text;
            }
        }
    }
}
