/*
 * One row of a drift report, printed as a piped line with its file, section and key, the change
 * from baseline to now, the default value, and flags.
 */
namespace PackCheck
{
    internal class DriftItem
    {
        public int Prio;
        public Level Level;
        public string Flag = "", File = "", Section = "", Key = "", Baseline = "", Now = "", Default = "", Note = "", Group = "";

        public string Line()
        {
            // When both section and key are empty, this column stays blank.
            string what = (Section.Length > 0 || Key.Length > 0) ? "[" + Section + "] " + Key : "";
            return Util.PipedLine(File, what, Baseline + " -> " + Now, Default,
                Flag + (Note.Length > 0 ? " (" + Note + ")" : "") + (Level == Level.Info ? " [info]" : ""));
        }
    }
}
