/*
 * Holds one timestamped sample of drive health readings. Its fields are nullable so that values a
 * drive doesn't report can be left unset, and Verdict defaults to empty.
 */
using System;
using System.Security.Principal;
using System.Management;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace StorageHealthMonitor
{
    public class HistoryPoint
    {
        public DateTime Time;
        public int? Health, Temperature, Spare;
        public double? PowerOnHours, DataWritten, DataRead, MediaErrors;
        public long? Reallocated, Pending;
        public string Verdict = "";
    }
}
