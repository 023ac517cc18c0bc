/*
 * Static helpers shared across the app: a console hex dump of a byte array, text for a device
 * address, a search for a string value in a dynamic JSON array, and running an action on the WPF
 * application's dispatcher thread.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;

namespace SolnoTia
{
    public class Util
    {
        public static void PrintByteArray(string name, byte[] bytes)
        {
            var len = bytes.Length;
            // Example: name "rx" with bytes {0x0A, 0xFF} prints "rx[2]: 0xA, 0xFF", since X has no
            // width and drops leading zeros.
            var str = name + "[" + len + "]: ";
            for(int i=0; i<len; i++) 
            {
                if (i > 0) str += ", ";
                str += String.Format("0x{0:X}", bytes[i]);
            }
            Console.WriteLine(str);
        }

        public static string Language { get; set; }

        public static string DeviceAddressToString(byte deviceAddress)
        {
            // Address 255 is shown as broadcast; every other value is converted to its short
            // address.
            if (deviceAddress == 255)
            {
                return "BROADCAST";
            }
            return $"{DaliLibrary.DeviceAddressToShortAddress(deviceAddress)}";
        }

        public static bool HasArrayString(dynamic json, string s)
        {
            // Returns true at the first element whose Value equals s; an empty array gives false.
            foreach (var j in json)
            {
                if (s.Equals(j.Value))
                {
                    return true;
                }
            }
            return false;
        }

        public static void Invoke(Action action)
        {
            var dispatchObject = Application.Current.Dispatcher;
            // Runs inline when there is no dispatcher or the caller is already on its thread;
            // otherwise it blocks until the dispatcher has run the action.
            if (dispatchObject == null || dispatchObject.CheckAccess())
            {
                action();
            }
            else
            {
                dispatchObject.Invoke(action);
            }
        }
    }

    public partial class AppModel : INotifyPropertyChanged
    {
    }
}
