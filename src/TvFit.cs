/*
 * Keeps the TV shrink and shift in one cached Values object. The object is read lazily from XML,
 * clamped and saved by Set, and turned into window margins by Inset. Describe and DescribePosition
 * turn the same values into short labels, and Changed is raised only after new values are written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

namespace PokerWaitList
{
    /// <summary>
    /// Shrink and shift of the picture for a TV that cuts off its edges, kept in TvFit.xml in the
    /// data folder. Percent is how much the picture is shrunk (0-20); ShiftX and ShiftY are
    /// percent of the window, held within half of Percent so the picture stays on screen.
    /// </summary>
    public static class TvFit
    {
        public class Values { public double Percent, ShiftX, ShiftY; }

        private static Values current;
        private static string FilePath { get { return Path.Combine(SessionData.DataDirectory, "TvFit.xml"); } }

        public static event Action Changed;

        private static Values Current
        {
            get
            {
                // A missing file, or one that fails to read or deserialize, leaves zero values,
                // which means full size and centered.
                if (current != null) return current;
                current = new Values();
                try
                {
                    if (File.Exists(FilePath))
                        using (FileStream stream = File.OpenRead(FilePath))
                            current = (Values)new XmlSerializer(typeof(Values)).Deserialize(stream);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException) { }
                return current;
            }
        }

        public static double Percent { get { return Current.Percent; } }
        public static double ShiftX { get { return Current.ShiftX; } }
        public static double ShiftY { get { return Current.ShiftY; } }

        public static void Set(double percent, double shiftX, double shiftY)
        {
            // Percent is clamped to 0-20 and each shift to plus or minus half of it; with Percent
            // 10 the limit is 5, so a shift of 8 becomes 5.
            var next = new Values { Percent = Math.Max(0, Math.Min(20, percent)) };
            double half = next.Percent / 2;
            next.ShiftX = Math.Max(-half, Math.Min(half, shiftX));
            next.ShiftY = Math.Max(-half, Math.Min(half, shiftY));
            // The comparison uses the clamped values, so repeating the current setting writes
            // nothing and raises no event.
            if (next.Percent == Percent && next.ShiftX == ShiftX && next.ShiftY == ShiftY) return;
            SessionData.ReplaceFile(FilePath, temp =>
            {
                using (FileStream stream = File.Create(temp))
                    new XmlSerializer(typeof(Values)).Serialize(stream, next);
            });
            // The cache changes only after the file write succeeds, so a failed write keeps the
            // old values in use.
            current = next;
            if (Changed != null) Changed();
        }

        /// <summary>The margins that shrink and shift a window of this size.</summary>
        public static Thickness Inset(Size windowSize)
        {
            double half = Percent / 2;
            // A window 1000 wide with Percent 10 and ShiftX 2 gets left 70 and right 30, leaving
            // 900 for the picture; since shifts stay within half, no margin goes negative.
            return new Thickness(windowSize.Width * (half + ShiftX) / 100, windowSize.Height * (half + ShiftY) / 100,
                windowSize.Width * (half - ShiftX) / 100, windowSize.Height * (half - ShiftY) / 100);
        }

        public static string Describe()
        {
            // Percent 7.5 reads "92.5% size".
            return Percent == 0 ? "Full size" : (100 - Percent).ToString("0.#", CultureInfo.InvariantCulture) + "% size";
        }

        public static string DescribePosition()
        {
            if (ShiftX == 0 && ShiftY == 0) return "Centered";
            // A negative shift reads as left, or as up for ShiftY, so ShiftX -3 gives "3% left".
            string across = ShiftX == 0 ? null : Math.Abs(ShiftX).ToString("0.#", CultureInfo.InvariantCulture) + (ShiftX < 0 ? "% left" : "% right");
            string down = ShiftY == 0 ? null : Math.Abs(ShiftY).ToString("0.#", CultureInfo.InvariantCulture) + (ShiftY < 0 ? "% up" : "% down");
            // When both shifts are set they are joined with a comma, otherwise the one that is set
            // is returned.
            return across != null && down != null ? across + ", " + down : across ?? down;
        }
    }
}
