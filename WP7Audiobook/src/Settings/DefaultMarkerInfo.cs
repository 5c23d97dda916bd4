/*
 * Marker interval in seconds, rendered as display text and compared by MarkerTime alone. This lets
 * a list locate the entry that matches a stored number.
 */
namespace WP7Audiobook.Settings
{
    public class DefaultMarkerInfo
    {
        public int MarkerTime { get; set; }
        public string Display
        {
            get
            {

                // 0 is the special mode that spreads 10 markers evenly over each file instead of
                // using a fixed interval.
                if (MarkerTime == 0)
                {
                    return "10 per file (evenly spaced)";
                }

                // Only whole minutes switch to minutes: 120 gives "Every 2 minutes", while 90
                // gives "Every 90 seconds".
                if (MarkerTime % 60 == 0)
                {
                    return string.Format("Every {0} minutes", MarkerTime / 60);
                }

                return string.Format("Every {0} seconds", MarkerTime);
               
            }
        }

        public DefaultMarkerInfo(int MarkerTime)
        {
            this.MarkerTime = MarkerTime;
        }

        /// <summary>
        /// Two instances are equal when their MarkerTime values match, which is what lets
        /// SettingsPage find a fresh instance with IndexOf.
        /// </summary>
        public override bool Equals(object obj)
        {
            DefaultMarkerInfo item = obj as DefaultMarkerInfo;
            if (item == null) { return false; }
            return item.MarkerTime == this.MarkerTime;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Anything that renders the object as a string shows the same text as Display.
        /// </summary>
        public override string ToString()
        {
            return this.Display;
        }
    }
}
