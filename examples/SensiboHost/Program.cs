/*
 * The host's part, for running the driver by hand: it creates the resources and the platform with
 * the driver data directory (this program's folder, which holds pod/driver.ui.json), starts it,
 * prints the status, each device's properties and every change notified, then reads commands:
 *   <device number> <command id> [value | name=value ...]   runs a command of a device
 *   refresh | show | quit
 * Usage: SensiboHost API_KEY [BASE_URL] [LANGUAGE] [Celsius|Fahrenheit]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Sensibo.Core;
using EvvoNia.Sensibo.CrestronDriver;

namespace SensiboHost
{
    /// <summary>
    /// Console front end for the platform. Device numbers typed by the user are the 1-based
    /// positions in Devices, and Printed keeps the console from repeating a value it already
    /// showed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Filled only by Add, in the order the platform raised DeviceAdded, so device n is
        /// Devices[n - 1] for both the command parser and Show.
        /// </summary>
        private static readonly List<ReflectedAttributeDriverEntity> Devices = new List<ReflectedAttributeDriverEntity>();
        /// <summary>The last value printed per device and property, so a repeated notification stays quiet.</summary>
        private static readonly Dictionary<string, string> Printed = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            // With no key the platform's Start sets the not-configured status and creates no
            // client, so every RefreshAsync returns at once and no device is ever added.
            var apiKey = args.Length > 0 ? args[0] : "";
            var baseUrl = args.Length > 1 ? args[1] : SensiboClient.DefaultBaseUrl;
            var language = args.Length > 2 ? args[2] : "en";
            var units = args.Length > 3 ? args[3] : "Celsius";
            // The program's own folder is passed as the driver data directory and "sensibo" as the
            // log id; leaving the using block disposes the platform, which stops and disposes its
            // entities and client.
            using (var platform = new SensiboPlatformDriver(new DriverImplementationResources(), AppContext.BaseDirectory,
                "sensibo", apiKey, language, units, baseUrl))
            {
                // Subscribed before Start because Start already begins a poll, and the devices
                // that poll creates are announced only through this event.
                platform.DeviceAdded += Add;
                platform.Start();
                // Polls take the poll gate one at a time, so this waits for a full poll of its own
                // before Show prints the devices and their properties.
                platform.RefreshAsync().Wait();
                Show(platform);
                string line;
                // The loop ends at end of input (ReadLine gives null) or at "quit", even with
                // spaces around it.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // Empty entries are dropped, so repeated spaces make no empty words, and a
                    // blank line gives zero words and is skipped.
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only 1..Devices.Count is accepted: with two devices, "2 <id>" runs on
                    // Devices[1] and "3 <id>" falls through to the usage line.
                    int number;
                    if (words.Length == 0) continue;
                    if (words[0] == "show") Show(platform);
                    else if (words[0] == "refresh")
                    {
                        // Changes found by this poll are printed by each device's PropertyChanged
                        // handler; only the status is printed here.
                        platform.RefreshAsync().Wait();
                        Console.WriteLine("status: " + platform.Status);
                    }
                    else if (words.Length >= 2 && int.TryParse(words[0], out number) && number >= 1 && number <= Devices.Count)
                        Run(Devices[number - 1], words[1], words.Skip(2));
                    else Console.WriteLine("commands: <device number> <command id> [value | name=value ...], refresh, show, quit");
                }
                platform.Stop();
            }
        }

        /// <summary>
        /// Called from inside the platform's RefreshAsync, which can run on the poll timer's thread
        /// rather than the console thread.
        /// </summary>
        private static void Add(ReflectedAttributeDriverEntity device)
        {
            lock (Devices)
            {
                Devices.Add(device);
            }
            // The count just after this add is the device's number, captured by the handlers below
            // so each notification names the right device.
            var number = Devices.Count;
            Console.WriteLine("device " + number + " added: " + device.GetPropertyValue("deviceLabel"));
            // Print gets no extra text here, so a notification that repeats the last value printed
            // for this device and property is suppressed.
            device.PropertyChanged += (id, value) => Print(number, id, value.ToString(), "changed: ");
            device.DefinitionChanged += () => Console.WriteLine("device " + number + ": definitions changed");
        }

        private static void Run(ReflectedAttributeDriverEntity device, string command, IEnumerable<string> words)
        {
            var parameters = new Dictionary<string, DriverEntityValue>();
            foreach (var word in words)
            {
                // A word without '=' has IndexOf -1, so Substring(0) keeps the whole word under
                // the key "value". "22" gives value=22, "fan=low" gives fan=low, and a later word
                // with the same key overwrites the earlier one.
                var equals = word.IndexOf('=');
                parameters[equals < 0 ? "value" : word.Substring(0, equals)] = new DriverEntityValue(word.Substring(equals + 1));
            }
            try
            {
                // A false result means the device has no command with this id.
                if (!device.ExecuteCommand(command, parameters)) Console.WriteLine("unknown command " + command);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, so a wrapped failure shows its
                // underlying cause.
                Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
            }
        }

        private static void Show(SensiboPlatformDriver platform)
        {
            Console.WriteLine("status: " + platform.Status);
            for (var i = 0; i < Devices.Count; i++)
            {
                // The UI definition property is skipped.
                foreach (var id in Devices[i].PropertyIds.Where(p => p != "extension:uiDefinition"))
                {
                    var definition = Devices[i].GetPropertyDefinition(id);
                    // Lists the allowed values when there are any, else the range with its units,
                    // else adds nothing.
                    var extra = definition.AvailableValues.Count > 0
                        ? "  [" + string.Join(", ", definition.AvailableValues.Select(v => v.Value)) + "]"
                        : definition.Range != null ? "  [" + definition.Range.Min + ".." + definition.Range.Max + " " + definition.Units + "]" : "";
                    // A null value prints as empty. Because extra is never null here, Show always
                    // prints, yet still records the value so a later identical notification stays
                    // quiet.
                    Print(i + 1, id, Devices[i].GetPropertyValue(id)?.ToString(), "", extra);
                }
            }
        }

        private static void Print(int number, string id, string value, string prefix, string extra = null)
        {
            lock (Printed)
            {
                string last;
                // The key joins the device number and property id, e.g. 1 and "power" give
                // "1power". Only notifications (extra null) are deduplicated.
                if (extra == null && Printed.TryGetValue(number + id, out last) && last == value) return;
                Printed[number + id] = value;
                Console.WriteLine("device " + number + " " + prefix + id + " = " + value + extra);
            }
        }
    }
}
