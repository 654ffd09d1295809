using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ObvaRo.ObvaRo4;
using ObvaRo.ObvaRo4.StreamIO.IP;

namespace ObvaRo.BrimeFen
{
    public class Command
    {
        /// <summary>
        /// Power used by ParseOutputs for any port given without a ':power' part.
        /// </summary>
        public const int DefaultOutputPower = 33; // 33dBuv/m @ 3m.

        public Action<ReturnMessage, SocketAsyncEventArgs> ProcessReturn;

        public Command()
        {
            // Set before parsing, so a command without a 'maxlengths' key keeps 16.
            this.MaxLengths = 16;
        }

        public SocketAsyncEventArgs SocketAsyncEventArgs { get; set; }

        /*        -- Exactly one of hubQuery, name, mac, ip or host must be supplied --            */
        public string            HubQuery     { get; set; } // Causes hub status query, to be send to client.
        public bool              IsHubQuery     => !string.IsNullOrEmpty(this.HubQuery);
        
        // Identification of ObvaRo device.
        public string      Name { get; set; }
        public byte[]           MacAddress  { get; set; }

        public IPAddress        IpAddress  { get; set; }
        public string           Host       { get; set; }

        // Name of dataset and signal within it.
        public string   DatasetName { get; set; }
        public string   SignalName  { get; set; }

        // Signal data sent straight through (alternative to datasetName+signalName).
        public string   Data { get; set; }

        public int?   MaxLengths { get; set; }

        // Names of outputs or output expression on which to send the signal, e.g.
        // "1:33,2:25" for outputs 1 with power 33 and outputs 2 with power 25 (dBµV/m at 3m).
        // If not specified then the default output power (33) is used.
        public OutputPort[]    Outputs { get; set; }

        // Send multiple times, i.e. it is 'pressed' for a certain amount of time.
        public int   RepeatCount    { get; set; }    // Specifies the number of times repeated.
        public int   RepeatDuration { get; set; } // Specifies an amount of time to send the signal for.

        // Indicates that the signal should be continuously repeated until stopped.
        public bool  StartRepeat    { get; set; }
        public bool  StopRepeat     { get; set; }
        
        // Causes hardware status query to be relayed to client.
        public string   HardwareQuery { get; set; }
        public bool IsHardwareQuery   => !string.IsNullOrEmpty(this.HardwareQuery);

        public string   File { get; set; }

        public bool              IsQuery     => IsHubQuery || this.IsHardwareQuery;

        /// <summary>
        /// Host is not counted itself. The host setter also fills IpAddress, so a host counts
        /// through it, and a host that resolves to no address leaves the count at zero.
        /// </summary>
        private int IdCount
        {
            get
            {
                var c = 0;
                if (!string.IsNullOrEmpty(Name))
                    c++;
                if (MacAddress != null)
                    c++;
                if (IpAddress != null)
                    c++;
                return c;
            }
        }

        public bool HaveUnambiguousId => (IdCount == 1);

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported. A hub query skips
        /// everything. A hardware query still needs exactly one id but no signal source.
        /// StartRepeat and StopRepeat are not checked.
        /// </summary>
        public string GetFirstError()
        {
            if (IsHubQuery) // Query is only one that does not require the Ids.
                return null;
            if (IdCount == 0) // None specified
                return "No id given. Must supply name, mac address (mac), ip address (ip) or host name (host)";
            if (IdCount > 1) // More than one specified
                return "Too many ids given. Require exactly one of name, mac, ip or host";

            if (string.IsNullOrEmpty(this.HardwareQuery)) // Not hardware query - i.e. we need data from somewhere.
            {
                // The signal source is either 'data' alone or both 'dataset' and 'signal'; any
                // other mix is rejected below.
                if (!HaveValue(this.Data)) // No data specified, must have dataset/signal
                {
                    if (!HaveValue(DatasetName) && HaveValue(SignalName))
                        return "The 'dataset' parameter must be specified with the 'signal' parameter.";
                    if (HaveValue(DatasetName) && !HaveValue(SignalName))
                        return "The 'signal' parameter must be specified with the 'dataset' parameter.";
                    if (!HaveValue(DatasetName) && !HaveValue(SignalName))
                        return "No IR signal or data specified. Must give either 'dataset' and 'signal' or 'data' parameters.";
                }
                else // Data specified, shouldn't have dataset/signal as well.
                {
                    if (HaveValue(DatasetName) || HaveValue(SignalName))
                        return "Cannot specify 'data' and 'dataset' + 'signal' in the same command.";
                }
                // Zero means unset, so at most one of count and duration may be non-zero.
                if (RepeatCount != 0 && RepeatDuration != 0)
                    return "Error: repeats and duration cannot be used together.";
            }
            return null;
        }

        public bool IsOK => GetFirstError() == null;

        /// <summary>
        /// Priority is name, then mac, then ip; a host shows up as its resolved ip.
        /// </summary>
        public string ObvaRoId
        {
            get
            {
                if (!string.IsNullOrEmpty(Name))
                    return "name = " + Name;
                if (MacAddress != null)
                    return "mac = " + IpUtils.MacAddrBytesToStr(MacAddress);
                if (IpAddress != null)
                    return "ip = " + IpAddress;
                return "UNKNOWN";
            }
        }

        public string Target
        {
            get
            {
                if (IsHubQuery)
                    return "hub";
                return "ObvaRo with " + ObvaRoId;
            }
        }

        public override string ToString()
        {
            if (this.IsQuery)
            {
                if (!this.IsHubQuery)
                    return this.HardwareQuery;
                else
                    return this.HubQuery;
            }
            else if (this.Outputs != null)
            {
                // Ranges are written out per port, e.g. output "1-2:25" prints as "1:25,2:25".
                var outputExpr = string.Join(",", this.Outputs.Select(o => $"{o.PortNumber}:{o.PowerLevel}").ToArray());
                return this.DatasetName + "/" + this.SignalName + " on outputs " + outputExpr;
            }
            return this.DatasetName + "/" + this.SignalName;
        }

        private bool HaveValue(string value) => !string.IsNullOrEmpty(value);
    }
}
