/*
 * Pairs a LocationInfo with how it was found (scan, name, MAC, IP or host) and hands out one
 * cached, connected device object for it. GetRedRat builds that object on first use under a lock
 * on the location info. For type 4 or X devices it connects the object and subscribes to its
 * connection-state events. The event handler logs each change, and on disconnect it clears the
 * cache so the next GetRedRat call connects again. Blacklisting makes GetRedRat throw and
 * disconnects the device; ToString reports the current state.
 */
using System;
using System.Net;
using NLog;
using ObvaRo.ObvaRo3;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRo4.StreamIO.X;
using ObvaRo.ObvaRo4.StreamIO.XPort;
using ObvaRo.ObvaRo4.StreamIO.XS;

namespace ObvaRo.BrimeFen
{
    public class ConnectionInfo
    {
        public enum ConnectionCreationMethod
        {
            Scan,
            Name,
            Mac,
            Ip,
            Host
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checked by GetRedRat before any locking. Setting it through IsBlacklisted also
        /// disconnects the device.
        /// </summary>
        private bool isBlacklisted;
        /// <summary>
        /// Cached device. It is written under the lock in GetRedRat and set back to null by the
        /// event handler on disconnect.
        /// </summary>
        private IObvaRo3 connectedRedrat;

        public ConnectionInfo(LocationInfo rrInfo)
            : this(rrInfo, ConnectionCreationMethod.Scan, null)
        {

        }

        /// <summary>
        /// Only type 4 and X locations get an IpAddress. The XPort, XS and X-IP location subclasses
        /// are tried in that order, and any other type or subclass leaves IpAddress null.
        /// </summary>
        public ConnectionInfo(LocationInfo rrInfo, ConnectionCreationMethod creationMethod, string creationParam)
        {
            RrLocInfo = rrInfo ?? throw new ArgumentNullException("rrInfo");
            CreationMethod = creationMethod;
            CreationParam = creationParam;
            if (!LocationInfo.IsObvaRo4(rrInfo.RRType) && !LocationInfo.IsObvaRoX(rrInfo.RRType)) return;
            var xPortLocationInfo = rrInfo as ObvaRo4XPortLocationInfo;
            if (xPortLocationInfo != null)
            {
                IpAddress = xPortLocationInfo.IPAddress;
            }
            else
            {
                var xsLocationInfo = rrInfo as ObvaRo4XSLocationInfo;
                if (xsLocationInfo != null)
                {
                    IpAddress = xsLocationInfo.IPAddress;
                }
                else
                {
                    var redRatXipLocationInfo = RrLocInfo as ObvaRoXIpLocationInfo;
                    IpAddress = redRatXipLocationInfo?.IPAddress;
                }
            }
        }

        public ConnectionCreationMethod CreationMethod { get; }

        public string CreationParam { get; }

        public LocationInfo RrLocInfo { get; }

        public IPAddress IpAddress { get; }

        /// <summary>
        /// Uses double-checked locking: the null test outside the lock skips locking once the
        /// device is cached, and the repeat test inside the lock stops two threads that both saw
        /// null from creating and connecting the device twice.
        /// </summary>
        public IObvaRo3 GetRedRat()
        {
            if (isBlacklisted) throw new GetRedRatFailedException(GetRedRatFailedException.ReasonEnum.Blacklisted);
            if (connectedRedrat == null)
            {
                lock (RrLocInfo)
                {
                    if (connectedRedrat != null)
                        return connectedRedrat;
                    // When GetObvaRo does not return an IObvaRo3, ObvaRoX.GetInstance is tried
                    // instead.
                    IObvaRo3 redRat = RrLocInfo.GetObvaRo() as IObvaRo3 ?? ObvaRoX.GetInstance(RrLocInfo);
                    if (LocationInfo.IsObvaRo4(RrLocInfo.RRType) || LocationInfo.IsObvaRoX(RrLocInfo.RRType))
                    {
                        if (redRat is IObvaRo4 redRat4 && !redRat4.IsConnected())
                        {
                            var redRat4StreamIoImpl = redRat4 as ObvaRo4StreamIOImpl;
                            // The handler is attached before Connect, so any state change raised
                            // during the connect attempt is logged.
                            if (redRat4StreamIoImpl != null)
                                redRat4StreamIoImpl.ConnStateChanged += Rr4SioConnStateChanged;
                            try
                            {
                                redRat4.Connect();
                            }
                            catch (Exception ex)
                            {
                                // The handler is detached so a failed attempt leaves nothing
                                // attached. The cache stays null, so the next call retries, and
                                // the original error is kept as the inner exception.
                                if (redRat4StreamIoImpl != null)
                                    redRat4StreamIoImpl.ConnStateChanged -= Rr4SioConnStateChanged;
                                throw new GetRedRatFailedException(ex, GetRedRatFailedException.ReasonEnum.ConnectionFailed);
                            }
                        }
                    }
                    // Devices that are not type 4 or X, or that are already connected, are cached
                    // as they are, without connecting or subscribing.
                    connectedRedrat = redRat;
                }
            }
            return connectedRedrat;
        }

        private void Rr4SioConnStateChanged(object sender, EventArgs e)
        {
            if (!(e is ConnStateChangedEventArgs changedEventArgs) || !(sender is ObvaRo4StreamIOImpl redRat4StreamIoImpl)) return;
            IPAddress ip;
            switch (redRat4StreamIoImpl.LocationInformation)
            {
                case ObvaRo4XPortLocationInfo xPortLocationInfo:
                    ip = xPortLocationInfo.IPAddress;
                    break;
                case ObvaRo4XSLocationInfo xsLocationInfo:
                    ip = xsLocationInfo.IPAddress;
                    break;
                default:
                    ip = (redRat4StreamIoImpl.LocationInformation as ObvaRoXIpLocationInfo)?.IPAddress;
                    break;
            }
            var connectionName = ip != null ? string.Format("'{0}' at IP {1}", redRat4StreamIoImpl.LocationInformation.Name, ip) : "'" + redRat4StreamIoImpl.LocationInformation.Name + "'";
            switch (changedEventArgs.ConnectionState)
            {
                case ConnectionStatus.CONNECTED:
                    logger.Warn("Connected to RedRat {0}", connectionName);
                    break;
                case ConnectionStatus.DISCONNECTED:
                    logger.Warn("Disconnected from RedRat {0}", connectionName);
                    // Clearing the cache makes the next GetRedRat call obtain and connect the
                    // device again. Unsubscribing stops that new connection from attaching a
                    // second handler.
                    connectedRedrat = null;
                    redRat4StreamIoImpl.ConnStateChanged -= Rr4SioConnStateChanged;
                    break;
                case ConnectionStatus.RECONNECTING:
                    logger.Warn("Attempting to reconnect to RedRat {0}", connectionName);
                    break;
            }
        }

        /// <summary>
        /// Setting false only lets GetRedRat work again; it does not reconnect.
        /// </summary>
        public bool IsBlacklisted
        {
            get => isBlacklisted;
            set
            {
                isBlacklisted = value;
                if (isBlacklisted)
                    Disconnect();
            }
        }

        public void Disconnect()
        {
            // && binds tighter than ||, so this returns when there is no location or the type is
            // neither 4 nor X.
            if (RrLocInfo == null || !LocationInfo.IsObvaRo4(RrLocInfo.RRType) && !LocationInfo.IsObvaRoX(RrLocInfo.RRType))
                return;
            var redRat4 = RrLocInfo.GetObvaRo() as IObvaRo4 ?? ObvaRoX.GetInstance(RrLocInfo);
            if (redRat4 == null)
                return;
            if (redRat4.IsConnected())
                redRat4.Disconnect();
        }

        /// <summary>
        /// Disposes the object returned by GetObvaRo but leaves the cached device in place.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)RrLocInfo?.GetObvaRo())?.Dispose();
        }

        /// <summary>
        /// " (blacklisted)" takes priority over " (connected)". For example, a connected XPort
        /// device prints as its location text, MAC and IP followed by " (connected)".
        /// </summary>
        public override string ToString()
        {
            var str = string.Empty;
            if (isBlacklisted)
                str = " (blacklisted)";
            else if (LocationInfo.IsObvaRo4(RrLocInfo.RRType) || LocationInfo.IsObvaRoX(RrLocInfo.RRType))
            {
                var redRat4 = RrLocInfo.GetObvaRo() as IObvaRo4 ?? ObvaRoX.GetInstance(RrLocInfo);
                if (redRat4 != null && redRat4.IsConnected())
                    str = " (connected)";
            }
            if (LocationInfo.IsObvaRo4(RrLocInfo.RRType) || LocationInfo.IsObvaRoX(RrLocInfo.RRType))
            {
                switch (RrLocInfo)
                {
                    case ObvaRo4XPortLocationInfo xPortLocationInfo:
                        return string.Format("{0} ({1}) at {2}{3}", RrLocInfo, IpUtils.MacAddrBytesToStr(xPortLocationInfo.MACAddress), xPortLocationInfo.IPAddress, str);
                    case ObvaRo4XSLocationInfo xsLocationInfo:
                        return string.Format("{0} ({1}) at {2}{3}", RrLocInfo, IpUtils.MacAddrBytesToStr(xsLocationInfo.MACAddress), xsLocationInfo.IPAddress, str);
                    case ObvaRoXIpLocationInfo redRatXipLocationInfo:
                        return string.Format("{0} ({1}) at {2}{3}", RrLocInfo, IpUtils.MacAddrBytesToStr(redRatXipLocationInfo.MACAddress), redRatXipLocationInfo.IPAddress, str);
                }
            }
            // Reached for types other than 4 or X, or for a type 4 or X location that is not one
            // of the three subclasses above.
            return string.Format("{0}{1}", RrLocInfo, str);
        }
    }
}
