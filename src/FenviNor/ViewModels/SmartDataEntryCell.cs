/*
 * Wraps an entry for grid binding: reads pass through to the current entry, and a written string
 * produces a replacement entry that is swapped in and reported to the owner's callback.
 */
using FenviNor.Models;
using System;

namespace FenviNor.ViewModels
{
    /// <summary>
    /// A two-way wrapper for the <see cref="SmartDataEntry"/> class.
    /// This is the interface between the ViewModel and View in MVVM.
    /// </summary>
    public class SmartDataEntryCell
    {
        readonly Action<(SmartDataEntry, SmartDataEntry)> valueModified;

        SmartDataEntry entry;

        public driver_config_common.src.Driver.DriverMode Mode => entry.Mode;

        public string Channel => entry.Channel;

        public string Name => entry.Name;

        public string Value
        {
            get => entry.GetValue();
            set
            {
                // A null result means the text was rejected; the cell then keeps its entry and the
                // callback is not invoked.
                var new_entry = this.entry.WithStringValue(value);
                if (new_entry != null)
                {
                    var old_entry = entry;
                    this.entry = new_entry;
                    // The callback gets the old and new entries after the swap, and is skipped
                    // when none was supplied.
                    valueModified?.Invoke((old_entry, new_entry));
                }
            }
        }

        public string Unit => entry.Unit;

        public bool IsResettable => entry.IsResettable;

        public bool IsReadOnly => !entry.IsEditable;

        public SmartDataEntryCell(SmartDataEntry entry_, Action<(SmartDataEntry, SmartDataEntry)> value_modified)
        {
            this.entry = entry_;
            this.valueModified = value_modified;
        }

        public SmartDataEntry AsSmartDataEntry()
        {
            return this.entry;
        }
    }
}
