using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Xml.Serialization;
using System.Dynamic;

using Microsoft.Win32;

using Newtonsoft.Json;


namespace SolnoTia
{
	public partial class AppModel : INotifyPropertyChanged
	{
		///
		// Property changed stuff
		///
		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				PropertyChangedEventHandler current = _propertyChanged;
				PropertyChangedEventHandler previous;
				do
				{
					previous = current;
					PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
					// CompareExchange only stores the combined delegate if _propertyChanged still holds the
					// value read; if another thread changed it, the loop retries with the newer
					// value so no subscriber is lost.
					current = Interlocked.CompareExchange(ref _propertyChanged, combined, previous);
				} while (current != previous);
			}
			remove
			{
				PropertyChangedEventHandler current = _propertyChanged;
				PropertyChangedEventHandler previous;
				do
				{
					previous = current;
					PropertyChangedEventHandler reduced = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
					// Same lock-free retry as add, so a concurrent add and remove cannot overwrite
					// each other.
					current = Interlocked.CompareExchange(ref _propertyChanged, reduced, previous);
				} while (current != previous);
			}
		}

		public virtual void OnPropertyChanged(string propertyName)
		{
			// Copy to a local first, so an unsubscribe between the null check and the call cannot
			// leave a null handler.
			PropertyChangedEventHandler handler = _propertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public bool Connect(string port = null)
		{
			if (Connected)
			{
				DEBUG("Connect before close!");
			}

			// A null port reuses the last port given.
			if (port != null)
			{
				_port = port;
			}

			bool result = _dali.Open(_port);

			if (result)
			{
				Connected = true;
				return result;
			}

			Connected = false;

			return result;
		}

		public void Close()
		{
			if (!Connected)
			{
				DEBUG("Close before connect!");
			}

			Connected = false;
			_dali.Close();
		}

		public bool StatusBusy()
		{
			DEBUG("StatusBusy()");
			// A second caller while busy gets true and must not start its own work.
			if (!Ready)
			{
				// If the program is already busy (!ready) then do no more work.
				return true;
			}
			
			// Ready is set on the UI thread; StatusBusy returns false to tell the caller it may
			// start work.
			Util.Invoke(() =>
			{
				Ready = false;
			});

			return false;
		}

		public void Status(string status, string colour=StatusColourWhite)
		{
			// A null status means a lookup in languages.json found no entry.
			if (status == null)
			{
				throw new Exception("String not found in languages.json!");
			}
			Util.Invoke(() =>
			{
				StatusLog.Add(new StatusInfo(status, colour));
			});
		}

		public void StatusCommandLine(string status, string colour=StatusColourWhite)
		{
			if (!CommandLineMode)
			{
				Status(status, colour);
				return;
			}
			Console.WriteLine(status);
		}

		public void StatusReady()
		{
			DEBUG("StatusReady()");
			Status(Lang.READY, StatusColourGreen);
			Ready = true;
		}

		/**
		 * Class representing one item in a dali bus (one device).
		 * IsConfigurable means not a broadcast device.
		 * DisplayName is used by the nice GUI.
		 */
		public class DaliBusItem
		{
			public bool IsConfigurable { get; set; }
			public byte shortAddress;
			public long gtin;
			public long serial;
			public string name;
			public bool hasDescription;
			public string DisplayName
			{
				get
				{
					// Short address 255 marks the broadcast entry, shown as "[BC] name"; address 3
					// shows as "[3] name".
					return (shortAddress != 255) ? 
						string.Format("[{0}] {1}", shortAddress, name) :
						"[BC] " + name;
				}
			}
		}
	}
}
