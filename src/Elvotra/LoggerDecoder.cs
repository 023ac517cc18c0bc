/*
 * Turns DALI bus activity into timestamped, coloured log lines and appends them to an observable
 * collection on the dispatcher. Log picks a colour by direction, and GenerateLine writes the raw
 * bytes in hex and asks DALIParser for readable text. DALIParser picks a handler by the first byte
 * and decodes address and opcode for command frames. It keeps a Memory of the last DTR0, DTR1,
 * DTR2 and device type it saw. That memory persists between calls, so a line's text depends on the
 * frames parsed before it, and frames must be fed in bus order through one instance.
 */
using PELTATIA;
using System;
using System.Collections.Generic;
using System.Linq;
using driver_config_common.src.DriverInterfaces.DALI;
using System.Collections.ObjectModel;
using driver_config_common.src.MVVM;
using driver_config_common;
using static driver_config_common.src.Driver.IO.DaliCommandConstants;

namespace Elvotra
{
	class LoggerDecoder
	{
		/// <summary>
		/// Shared with the caller; it is only added to inside dispatcher callbacks, never from the
		/// calling thread.
		/// </summary>
		private ObservableCollection<StatusInfo> daliLog;
		private IDispatcher dispatcher;
		private DALIParser daliParser;

		public LoggerDecoder(IDispatcher disp, ObservableCollection<StatusInfo> collection)
		{
			daliLog = collection;
			dispatcher = disp;
			daliParser = new DALIParser();
		}

		public void Log(DaliActivityCallbackArgs args)
		{
			string colour;
			// Transmitted frames get one colour, every other direction the other.
			if (args.direction == DaliActivityCallbackArgs.Direction.transmit)
			{
				colour = "#FF0A0000";
			}
			else
			{
				colour = "#FF999190";
			}

			// The line text, including its timestamp and any parser memory update, is built on the
			// calling thread before dispatch, so the time reflects when the frame was logged
			// rather than when it is shown.
			string textToShow = GenerateLine(args.data);

			dispatcher.Dispatch(() => {
				daliLog.Add(new StatusInfo(textToShow, colour));
			});
		}

		/// <summary>
		/// Reads data[0] unconditionally, so an empty array throws. The first byte is followed by a
		/// colon to set it apart as the frame kind, and each later byte is prefixed with 0x.
		/// </summary>
		private string GenerateLine(byte[] data)
		{
			// The format gives six digits of fractional seconds.
			string time = DateTime.Now.ToString("HH:mm:ss.ffffff");

			string dataString = @"0x" + data[0].ToHexString() + ":";

			foreach (byte b in data.Skip(1))
			{
				dataString += " 0x" + b.ToHexString();
			}

			string parsed = daliParser.Parse(data);

			return time + " " + dataString + " | " + parsed;
		}

		class DALIParser
		{
			private delegate string ParsingDelegate(byte[] data);
			private delegate string OpCodeDelegate(byte opcode);
			private delegate string CapturedDelegate();

			/// <summary>
			/// Last values written by DTR and enable-device-type frames; never reset, so they carry
			/// over to every later command. devicetype stays null until an enable-device-type frame
			/// is parsed.
			/// </summary>
			private class Memory
			{
				public byte? devicetype { get; set; }
				public byte DTR0 { get; set; }
				public byte DTR1 { get; set; }
				public byte DTR2 { get; set; }
				public string DTR0_string { get => DTR0.ToHexString(); }
				public string DTR1_string { get => DTR1.ToHexString(); }
				public string DTR2_string { get => DTR2.ToHexString(); }
			}

			Memory memory;

			public DALIParser()
			{
				memory = new Memory();
			}

			/// <summary>
			/// Expects msg to hold at least three bytes, with the address byte at index 1 and the
			/// opcode at index 2. The lowest address bit selects between a direct level (0) and a
			/// command (1).
			/// </summary>
			private string ParseCommand(byte[] msg)
			{
				byte slave = msg[1];
				byte opcode = msg[2];

				int selected = slave & 0b00000001;
				int address = slave & 0b11111110;
				string commandTo = null;
				// Example: slave 0x05 has address 0b100, giving Device 3, with the low bit set so
				// the opcode is a command. Group example: 0x83 masks to 0b10000010, bits 1-4 give
				// 1, so Group 2.
				if ((address & 0b10000000) == 0)
				{
					commandTo = String.Format("Device {0}", (address >> 1) + 1);
				}
				else if ((address & 0b11100000) == 0b10000000)
				{
					commandTo = String.Format("Group {0}", ((address & 0b00011110) >> 1) + 1);
				}
				else if (address == 0b11111100)
				{
					commandTo = "Broadcast";
				}
				else if (address == 0b11111110)
				{
					commandTo = "Broadcast";
				}
				else
				{
					// Any other address byte, such as 0xA1, is a special command; the raw byte,
					// selector bit included, becomes the lookup key.
					return this.HandleSpecials(slave, opcode);
				}

				if (selected == 0)
				{
					if (opcode == 0)
					{
						return commandTo + ": level =   0 (OFF)";
					}
					else
					{
						// The percentage comes from DirectControlValueCalculator and is truncated
						// to an integer.
						int percentage = (int)DirectControlValueCalculator.DimValueToPercentage(opcode, false);
						return String.Format("" + commandTo + ": level = {0} ({1} %)", opcode, percentage);
					}
				}

				// 0xE0 to 0xFE go to the extended table; 0xFF is excluded and is found in the
				// exact-match table below.
				if (opcode >= 0b11100000 && opcode <= 0b11111110)
				{
					return commandTo + ": " + this.ParseExtendedCommands(opcode);
				}

				// The maps are rebuilt on every call, so their lambdas read memory when invoked.
				// Because the initializer uses Add, a duplicate key, including a named constant
				// equal to a literal, throws on every call.
				var commandsMap = new Dictionary<byte, CapturedDelegate>
				{
					{0b00010000, () => { return String.Format("Go to scene {0}", (opcode & 0b00001111) + 1); }},
					{0b01000000, () => { return String.Format("Set scene {0}", (opcode & 0b00001111) + 1); }},
					{0b01010000, () => { return String.Format("Remove from scene {0}", (opcode & 0b00001111) + 1); }},
					{0b01100000, () => { return String.Format("Add to group {0}", (opcode & 0b00001111) + 1); }},
					{0b01110000, () => { return String.Format("Remove from group {0}", (opcode & 0b00001111) + 1); }},
					{0b10110000,  () => { return String.Format("Query scene {0} level", (opcode & 0b00001111) + 1); }},
				};

				// Families that carry an index in the low nibble are matched first: opcode 0x13
				// masks to 0x10 and reads "Go to scene 4".
				byte opcodeHighNibble = (byte)(opcode & 0b11110000);
				if (commandsMap.ContainsKey(opcodeHighNibble))
				{
					return commandTo + ": " + commandsMap[opcodeHighNibble]();
				}

				var commandsMap2 = new Dictionary<byte, CapturedDelegate>
				{
					{0b00000000, () => { return "Off"; }},
					{0b00000001, () => { return "Up"; }},
					{0b00000010, () => { return "Down"; }},
					{0b00000011, () => { return "Step up"; }},
					{0b00000100, () => { return "Step down"; }},
					{0b00000101, () => { return "Recall max level"; }},
					{0b00000110, () => { return "Recall min level"; }},
					{0b00000111, () => { return "Step down and off"; }},
					{0b00001000, () => { return "On and step up"; }},
					{0b00001001, () => { return "Enable DAPC sequence"; }},
					{0b00001010, () => { return "Go to last active level"; }},

					{0b00100000, () => { return "Reset"; }},
					{0b00100001, () => { return "Store level in DTR0"; }},
					{0b00100010, () => { return "Save persistent variables"; }},
					{0b00100011, () => { return String.Format("Set operating mode (DTR0 = {0})", memory.DTR0); }},
					{0b00100100, () => { return String.Format("Reset memory bank (DTR0 = {0})", memory.DTR0); }},
					{IDENTIFY_DEVICE, () => { return String.Format("Identify device"); }},
					{SET_MAX_LEVEL, () => { return String.Format("Set max level (DTR0 = {0})", memory.DTR0); }},
					{SET_MIN_LEVEL, () => { return String.Format("Set min level (DTR0 = {0})", memory.DTR0); }},
					{SET_SYSTEM_FAILURE_LEVEL, () => { return String.Format("Set system failure level (DTR0 = {0})", memory.DTR0); }},
					{SET_POWER_ON_LEVEL, () => { return String.Format("Set power on level (DTR0 = {0})", memory.DTR0); }},
					{0b00101110, () => { return String.Format("Set fade time (DTR0 = {0})", memory.DTR0); }},
					{0b00101111, () => { return String.Format("Set fade rate (DTR0 = {0})", memory.DTR0); }},

					{0b00110000, () => { return String.Format("Set extended fade time (DTR0 = {0})", memory.DTR0); }},
					{SET_SHORT_ADDRESS, () => { return String.Format("Set short address (DTR0 = {0})", memory.DTR0); }},
					{ENABLE_WRITE_MEMORY, () => { return "Enable write memory"; }},

					{QUERY_STATUS, () => { return "Query status"; }},
					{QUERY_CONTROL_GEAR_PRESENT, () => { return "Query control gear present"; }},
					{0b10010010, () => { return "Query lamp failure"; }},
					{0b10010011, () => { return "Query lamp power on"; }},
					{0b10010100, () => { return "Query limit error"; }},
					{0b10010101, () => { return "Query reset state"; }},
					{QUERY_MISSING_SHORT_ADDRESS, () => { return "Query missing short address"; }},
					{0b10010111, () => { return "Query version number"; }},
					{QUERY_CONTENT_DTR0, () => { return "Query DTR0"; }},
					{0b10011001, () => { return "Query device type"; }},
					{QUERY_PHYSICAL_MINIMUM, () => { return "Query physical minimum"; }},
					{0b10011011, () => { return "Query power failure"; }},
					{QUERY_CONTENT_DTR1, () => { return "Query DTR1"; }},
					{0b10011101, () => { return "Query DTR2"; }},
					{0b10011110, () => { return "Query operating mode"; }},
					{0b10011111, () => { return "Query light source type"; }},

					{QUERY_ACTUAL_LEVEL, () => { return "Query actual level"; }},
					{QUERY_MAX_LEVEL, () => { return "Query max level"; }},
					{QUERY_MIN_LEVEL, () => { return "Query min level"; }},
					{QUERY_POWER_ON_LEVEL, () => { return "Query power on level"; }},
					{QUERY_SYSTEM_FAILURE_LEVEL, () => { return "Query system failure level"; }},
					{0b10100101, () => { return "Query fade time/rate"; }},
					{0b10100110, () => { return "Query manufacturer specific mode"; }},
					{0b10100111, () => { return "Query next device type"; }},
					{0b10101000, () => { return "Query extended fade time"; }},
					{0b10101010, () => { return "Query control gear failure"; }},

					{0b11000000, () => { return "Query groups 0 - 7"; }},
					{0b11000001, () => { return "Query groups 8 - 15"; }},
					{0b11000010, () => { return "Query random address H"; }},
					{0b11000011, () => { return "Query random address M"; }},
					{0b11000100, () => { return "Query random address L"; }},
					{READ_MEMORY_LOCATION, () => { return String.Format("Read memory [0x{0}:0x{1}]", memory.DTR1_string, memory.DTR0_string); }},

					{0b11111111, () => { return "Query extended version number"; }},
				};

				if (commandsMap2.ContainsKey(opcode))
				{
					return commandTo + ": " + commandsMap2[opcode]();
				}

				// An unrecognised opcode yields an empty string, without the target prefix.
				return "";
			}

			private string ParseExtendedCommands(byte opcode)
			{
				// Combines DTR1 as the high byte and DTR0 as the low byte: DTR1 0x01 and DTR0 0x2C
				// give 300.
				var dtr16value = (memory.DTR1 << 8) + memory.DTR0;
				var conv = new PELTATIA.MiredToKelvin();

				var commandsMap = new Dictionary<byte, CapturedDelegate>
				{
					{0b11100000, () => { return String.Format("Set temporary x-coordinate: {0}", dtr16value); }},
					{0b11100001, () => { return String.Format("Set temporary y-coordinate: {0}", dtr16value); }},
					{ACTIVATE, () => { return "Activate"; }},
					{0b11100011, () => { return "x-coordinate step up"; }},
					{0b11100100, () => { return "x-coordinate step down"; }},
					{0b11100101, () => { return "y-coordinate step up"; }},
					{0b11100110, () => { return "y-coordinate step down"; }},
					{SET_TEMPORARY_COLOUR_TEMPERATURE, () => { return String.Format("Set temporary colour temperature: {0}K", conv.ModelToVM(dtr16value)); }},
					{0b11101000, () => { return "Colour temperature step cooler"; }},
					{0b11101001, () => { return "Colour temperature step warmer"; }},
					{0b11101010, () => { return String.Format("Set temporary primary {0} dimlevel = {1}", memory.DTR2, dtr16value); }},
					{0b11101011, () => { return String.Format("Set temporary RGB dimlevel ({0}, {1}, {2})", memory.DTR0, memory.DTR1, memory.DTR2); }},
					{0b11101100, () => { return String.Format("Set temporary WAF dimlevel ({0}, {1}, {2})", memory.DTR0, memory.DTR1, memory.DTR2); }},
					{0b11101101, () => { return "Set temporary RGBWAF control (0x" + memory.DTR0_string + ")"; }},
					{0b11101110, () => { return "Copy report to temporary"; }},
					{0b11101111, () => { return "(reserved)"; }},
					{0b11110000, () => { return String.Format("Store TY primary {0} = {1}", memory.DTR2, dtr16value); }},
					{0b11110001, () => { return String.Format("Store xy-coordinate primary {0} = {1}", memory.DTR2, dtr16value); }},
					{0b11110010, () => { return String.Format("Store colour temperature limit {0} = {1}K", memory.DTR2, conv.ModelToVM(dtr16value)); }},
					{0b11110011, () => { return String.Format("Store gear features/status ({0})", memory.DTR0); }},
					{0b11110100, () => { return "(reserved)"; }},
					{0b11110101, () => { return String.Format("Assign colour to linked channel ({0})", memory.DTR0); }},
					{0b11110110, () => { return "Start auto calibration"; }},
					{0b11110111, () => { return String.Format("Query gear features/status ({0})", memory.DTR0); }},
					{0b11111000, () => { return String.Format("Query colour status ({0})", memory.DTR0); }},
					{QUERY_COLOUR_TYPE_FEATURES, () => { return String.Format("Query colour type features ({0})", memory.DTR0); }},
					{QUERY_COLOUR_VALUE, () => { return String.Format("Query colour value ({0})", memory.DTR0); }},
					{0b11111011, () => { return "Query RGBWAF control"; }},
					{0b11111100, () => { return String.Format("Query assigned colour ({0})", memory.DTR0); }},
					{0b11111101, () => { return "(reserved)"; }},
					{0b11111110, () => { return "(reserved)"; }},
				};

				// Named extended commands are shown only once any device type has been enabled;
				// the type's value is not checked. Otherwise, or for an opcode not in the table,
				// the fallback prints the stored type, which String.Format renders empty when
				// null.
				if (memory.devicetype != null)
				{
					if (commandsMap.ContainsKey(opcode))
					{
						return commandsMap[opcode]();
					}
				}

				return String.Format("Device type {0}, extended 0x{1}", memory.devicetype, opcode.ToHexString());
			}

			/// <summary>
			/// command is the full first byte of the address field and opcode is its data byte.
			/// Handlers for DTR0, DTR1, DTR2 and enable device type change memory as a side effect,
			/// which later commands read. The memory write handlers show the current DTR1:DTR0
			/// location.
			/// </summary>
			private string HandleSpecials(byte command, byte opcode)
			{
				var commandsMap = new Dictionary<byte, OpCodeDelegate>
				{
					{TERMINATE, (byte op) => { return "Terminate"; }},
					{DTR0, parseDTR0 },
					{INITIALISE, (byte op) => { return String.Format("Initialize {0}", op); }},
					{RANDOMISE, (byte op) => { return "Randomize"; }},
					{COMPARE, (byte op) => { return "Compare"; }},
					{WITHDRAW, (byte op) => { return "Withdraw"; }},
					{0b10101101, (byte op) => { return "Ping"; }},
					{SEARCHADDRH, (byte op) => { return String.Format("Search addrh={0}", op); }},
					{SEARCHADDRM, (byte op) => { return String.Format("Search addrm={0}", op); }},
					{SEARCHADDRL, (byte op) => { return String.Format("Search addrl={0}", op); }},
					{PROGRAM_SHORT_ADDRESS, (byte op) => { return String.Format("Program SA={0}", op); }},
					{0b10111001, (byte op) => { return String.Format("Verify SA={0}", op); }},
					{0b10111011, (byte op) => { return "Query SA"; }},
					{ENABLE_DEVICE_TYPE, parseDeviceType},
					{DTR1, parseDTR1},
					{0b11000101, parseDTR2},
					{WRITE_MEMORY_LOCATION, (byte op) => { return String.Format("Write memory [0x{0}:0x{1}] = {2}", memory.DTR1_string, memory.DTR0_string, op); }},
					{0b11001001, (byte op) => { return String.Format("Write memory [0x{0}:0x{1}] = {2} (noreply)", memory.DTR1_string, memory.DTR0_string, op); }},
				};

				if (commandsMap.ContainsKey(command))
				{
					return commandsMap[command](opcode);
				}

				// Unknown special commands yield an empty string.
				return "";
			}

			/// <summary>
			/// The byte is stored before formatting, so the echoed value and all later commands see
			/// the new value.
			/// </summary>
			private string parseDTR0(byte opcode)
			{
				memory.DTR0 = opcode;
				return String.Format("DTR0 = {0}", memory.DTR0);
			}

			private string parseDTR1(byte opcode)
			{
				memory.DTR1 = opcode;
				return String.Format("DTR1 = {0}", memory.DTR1);
			}

			private string parseDTR2(byte opcode)
			{
				memory.DTR2 = opcode;
				return String.Format("DTR2 = {0}", memory.DTR2);
			}

			private string parseDeviceType(byte opcode)
			{
				memory.devicetype = opcode;
				return String.Format("Enable device type {0}", memory.devicetype);
			}

			/// <summary>
			/// The reply value is the third byte; shorter messages give an empty string rather than
			/// throwing.
			/// </summary>
			private string ParseResponse(byte[] msg)
			{
				if (msg.Length >= 3)
				{
					return String.Format("- Response = {0}", msg[2]);
				}

				return "";
			}

			/// <summary>
			/// msg[0] selects the frame kind: some kinds go to ParseCommand, some to ParseResponse,
			/// and the rest map to fixed text. Any unlisted first byte yields an empty string.
			/// </summary>
			public string Parse(byte[] msg)
			{
				var commandsMap = new Dictionary<byte, ParsingDelegate>
				{
					{0b01010000, ParseCommand},
					{0b01010100, ParseCommand},
					{0b01011000, (byte[] _) => { return "Query lamp interface status"; }},
					{0b01011100, (byte[] _) => { return "???"; }},
					{0b01100001, ParseCommand},
					{0b01100101, ParseCommand},
					{0b01101000, (byte[] _) => { return "???"; }},

					{0b01100100, ParseResponse},
					{0b01100110, ParseResponse},
					{0b01101100, (byte[] _) => { return "Multiple replies"; }},
					{0b01101101, ParseResponse},

					{0b01110000, (byte[] _) => { return "Transmit failure."; }},
					{0b01110001, (byte[] _) => { return "Illegal DALI frame."; }},
					{0b01110011, (byte[] _) => { return "Unknown command."; }},
					{0b01110100, (byte[] _) => { return "Error."; }},
					{0b01110101, (byte[] _) => { return "DALI line down."; }},
				};

				// msg must hold at least one byte; frames routed to ParseCommand need three, as it
				// does no length check.
				byte target = msg[0];
				if (commandsMap.ContainsKey(target))
				{
					return commandsMap[target](msg);
				}

				return "";
			}
		}
	}
}
