// Stand-in for the framework's System.Device.Location (the location sensor), which Mono lacks.
// Only the members TDLoc calls. The position comes from TDLocPosition.txt in the temp folder, one
// line "latitude,longitude,accuracy"; the word "disabled" in it means the user denied access.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Device.Location
{
    public enum GeoPositionStatus
    {
        Ready,
        Initializing,
        NoData,
        Disabled,
    }

    public enum GeoPositionPermission
    {
        Unknown,
        Granted,
        Denied,
    }

    public enum GeoPositionAccuracy
    {
        Default,
        High,
    }

    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate(double.NaN, double.NaN, double.NaN);

        /// <summary>
        /// In this stub the third argument becomes HorizontalAccuracy and latitude and longitude
        /// are not range-checked; the framework's three-argument constructor takes altitude and
        /// throws on out-of-range coordinates.
        /// </summary>
        public GeoCoordinate(double dLatitude, double dLongitude, double dAccuracy)
        {
            Latitude = dLatitude;
            Longitude = dLongitude;
            HorizontalAccuracy = dAccuracy;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double HorizontalAccuracy { get; private set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); }
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; private set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            Status = status;
        }

        public GeoPositionStatus Status { get; private set; }
    }

    /// <summary>
    /// Once started, re-reads the position file twice a second on a background timer, so a
    /// watcher that is never stopped does not keep the process alive.
    /// </summary>
    public class GeoCoordinateWatcher : IDisposable
    {
        private static readonly string s_strPositionFile = Path.Combine(Path.GetTempPath(), "TDLocPosition.txt");

        private readonly object m_lock = new object();
        private Timer m_timer;
        private string m_strLastLine;

        public GeoCoordinateWatcher() : this(GeoPositionAccuracy.Default)
        {
        }

        /// <summary>
        /// desiredAccuracy is dropped here, while the framework keeps it as DesiredAccuracy.
        /// </summary>
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            Status = GeoPositionStatus.NoData;
            Permission = GeoPositionPermission.Unknown;
            Position = new GeoPosition<GeoCoordinate>(GeoCoordinate.Unknown);
        }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        public GeoPositionStatus Status { get; private set; }
        public GeoPositionPermission Permission { get; private set; }
        public GeoPosition<GeoCoordinate> Position { get; private set; }
        /// <summary>
        /// Only stored: this stub raises PositionChanged for every new parsed line whatever the
        /// distance moved, while the framework raises it only after a move beyond this threshold
        /// and rejects negative values.
        /// </summary>
        public double MovementThreshold { get; set; }

        public void Start()
        {
            Start(false);
        }

        public void Start(bool suppressPermissionPrompt)
        {
            TryStart(suppressPermissionPrompt, TimeSpan.Zero);
        }

        /// <summary>
        /// Returns at once; the first read follows on the timer, and the caller polls Status.
        /// </summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            // suppressPermissionPrompt and timeout are ignored, unlike the framework, which waits
            // up to timeout for the provider to start.
            lock (m_lock)
            {
                if (m_timer == null)
                {
                    m_timer = new Timer(state => ReadPosition(), null, 0, 500);
                }
            }
            return true;
        }

        public void Stop()
        {
            lock (m_lock)
            {
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
                m_strLastLine = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void ReadPosition()
        {
            string strLine = "";
            try
            {
                strLine = File.ReadAllText(s_strPositionFile).Trim();
            }
            catch (IOException)
            {
            }

            GeoPositionStatus eStatus = GeoPositionStatus.NoData;
            bool bNewPosition = false;
            lock (m_lock)
            {
                if (m_timer == null || strLine == m_strLastLine)
                {
                    return;
                }
                m_strLastLine = strLine;

                string[] ss = strLine.Split(',');
                double dLatitude, dLongitude, dAccuracy;
                if (strLine.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    eStatus = GeoPositionStatus.Disabled;
                    Permission = GeoPositionPermission.Denied;
                }
                else if (ss.Length == 3
                    && double.TryParse(ss[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dLatitude)
                    && double.TryParse(ss[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dLongitude)
                    && double.TryParse(ss[2], NumberStyles.Float, CultureInfo.InvariantCulture, out dAccuracy))
                {
                    eStatus = GeoPositionStatus.Ready;
                    Permission = GeoPositionPermission.Granted;
                    Position = new GeoPosition<GeoCoordinate>(new GeoCoordinate(dLatitude, dLongitude, dAccuracy));
                    bNewPosition = true;
                }
                else
                {
                    Permission = GeoPositionPermission.Granted;
                }
            }

            if (eStatus != Status)
            {
                Status = eStatus;
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(eStatus));
            }
            if (bNewPosition)
            {
                PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(Position));
            }
        }
    }
}
