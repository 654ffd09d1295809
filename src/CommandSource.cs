/*
 * Reads newline-terminated text commands from socket clients, turns their key="value" pairs into a
 * Command, checks it, and sends a text reply to the same connection. ProcessData collects incoming
 * bytes into the connection's InMessage until a line feed arrives. ProcessMessage then decodes the
 * line as UTF-8 and fills a Command through a case-insensitive table of setters. A valid command
 * goes to the NewCommand subscriber, and ProcessReturn writes whatever message comes back. Each
 * Command carries ProcessReturn and its socket arguments, so a handler can also reply later.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using NLog;
using ObvaRo.ObvaRo4.StreamIO.IP;
using ObvaRo.ObvaRoHub.Connection;
using System.Linq;
using ObvaRo.ObvaRo4;

namespace ObvaRo.BrimeFen
{
  public class CommandSource : SocketConnection
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The subscriber's ReturnMessage becomes the reply. If the subscriber returns null, nothing is
    /// sent from ProcessMessage.
    /// </summary>
    public event Func< Command, ReturnMessage > NewCommand;

    /// <summary>
    /// Matches pairs such as name="tv" signal="power". A value must be non-empty and contain no
    /// double quote, and any text outside such pairs is silently ignored.
    /// </summary>
    private readonly Regex commandRegex        = new Regex("(?<key>\\w+)=\"(?<value>[^\"]+)\"");
    /// <summary>
    /// Detects a single-quoted value such as name='tv', which the main pattern would skip without
    /// any error, so the whole message is rejected instead.
    /// </summary>
    private readonly Regex invalidCommandRegex = new Regex("(?<key>\\w+)='");
    /// <summary>
    /// Keys are looked up ignoring case, so "NAME", "name" and "Name" all reach the same setter.
    /// </summary>
    private readonly Dictionary< string, Action< Command, string > > propertySetters = new Dictionary< string, Action< Command, string > >( StringComparer.InvariantCultureIgnoreCase );

    public CommandSource( int port, int numberConnections ) : base( port, numberConnections, 128 )
    {
      this.propertySetters.Add( nameof(Command.HubQuery),       ( cmd, value ) => cmd.HubQuery = value );
      this.propertySetters.Add( "hq",                           ( cmd, value ) => cmd.HubQuery = value );
      
      this.propertySetters.Add( nameof( Command.Name ),         ( cmd, value ) => cmd.Name = value );
      this.propertySetters.Add( "mac",                          ( cmd, value ) => cmd.MacAddress = IpUtils.StrToMacAddrBytes( value ) );
      this.propertySetters.Add( "ip",                           ( cmd, value ) => cmd.IpAddress = IPAddress.Parse( value ) );
      // Host sets IpAddress to the first resolved address, or null if none, so it counts as the ip
      // id in Command's id check. With both ip and host given, the later pair wins.
      this.propertySetters.Add( "host",                         ( cmd, value ) => { cmd.Host = value;  cmd.IpAddress = Dns.GetHostAddresses(value).FirstOrDefault();} );
      
      this.propertySetters.Add( "dataset",                      ( cmd, value ) => cmd.DatasetName = value );
      this.propertySetters.Add( "maxlengths",                   ( cmd, value ) => cmd.MaxLengths = int.Parse( value ) );
      this.propertySetters.Add( "signal",                       ( cmd, value ) => cmd.SignalName = value );
      this.propertySetters.Add( "data",                         ( cmd, value ) => cmd.Data = value );
      this.propertySetters.Add( "output",                       ( cmd, value ) => cmd.Outputs = ParseOutputs( value ) );
      this.propertySetters.Add( "repeats", ( cmd, value ) =>
      {
          var repeatCount = int.Parse( value );
          // A value of 300 throws here, and the catch in ProcessMessage reports "Failed to assign
          // 300 to repeats. Repeat count must be less than 256".
          if ( repeatCount > 255 )
              throw new Exception("Repeat count must be less than 256");
          cmd.RepeatCount = repeatCount;
      } );
      this.propertySetters.Add( "duration", ( cmd, value ) => cmd.RepeatDuration = int.Parse( value ) );
      this.propertySetters.Add( nameof(Command.HardwareQuery),
                                                                ( cmd, value ) => cmd.HardwareQuery = value );
      this.propertySetters.Add( nameof( Command.File ), ( cmd, value ) => cmd.File = value );
      this.propertySetters.Add( "startRepeat", (cmd, value) => cmd.StartRepeat=bool.Parse( value ) );
      this.propertySetters.Add( "stopRepeat", (cmd, value) => cmd.StopRepeat=bool.Parse( value ) );
    }

    /// <summary>
    /// Each comma-separated part is a port or hyphen range, optionally followed by ":power". For
    /// example "1-3:25,5" yields ports 1, 2 and 3 at power 25 and port 5 at 33. A range whose start
    /// exceeds its end adds no ports.
    /// </summary>
    public OutputPort[] ParseOutputs( string outputStr )
    {
      var outputs = new List< OutputPort >();
      foreach ( var outputPart in outputStr.Split( new[] { ',' } ) )
      {
        var power = Command.DefaultOutputPower;
        var portStr = outputPart;
        var colonIdx = outputPart.IndexOf( ':' );
        if ( colonIdx >= 0 )
        {
          portStr = outputPart.Substring( 0, colonIdx );
          power = int.Parse( outputPart.Substring( colonIdx + 1 ) );
        }

        var hyphenIdx = portStr.IndexOf( '-' );
        int start, end;
        if ( hyphenIdx < 0 )
          start = end = int.Parse( portStr );
        else
        {
          start = int.Parse( portStr.Substring( 0, hyphenIdx ) );
          end = int.Parse( portStr.Substring( hyphenIdx + 1 ) );
        }

        for ( var port = start; port <= end; port++ )
          outputs.Add( new OutputPort( port, power ) );
      }
      return outputs.ToArray();
    }

    /// <summary>
    /// Returns true once a line feed is found, leaving InMessage holding the line without the
    /// terminator and storing any later bytes in PendingData.
    /// </summary>
    protected override bool ProcessData( byte[] data, RrHubAsyncUserToken userToken )
    {
      // We look for termination character (char 10) for each message.
      // This is similar to a parsing routine, except that we simply look for the terminating character. 
      // Bytes after it are kept for the next message.
      for ( var i = 0; i < data.Length; i++ )
      {
        if ( data[i] == 10 )
        {
          userToken.PendingData = data.Skip( i + 1 ).ToArray();
          return true;
        }
        userToken.InMessage.Add( data[i] );
      }
      return false;
    }

    protected override void ProcessMessage( SocketAsyncEventArgs socketAsyncEventArgs )
    {
      var userToken = ( RrHubAsyncUserToken )socketAsyncEventArgs.UserToken;
      var messageStr = Encoding.UTF8.GetString( userToken.InMessage.ToArray() );
      logger.Trace( "Message from client at {0}: '{1}'", ( ( IPEndPoint )userToken.Socket.RemoteEndPoint ).Address, messageStr );

      var retMsg = ProcessMessage( messageStr, socketAsyncEventArgs );
      // A null result means the handler chose to reply by itself, so no send is set up here.
      if ( retMsg != null )
        this.ProcessReturn( retMsg, socketAsyncEventArgs );
    }

    public ReturnMessage ProcessMessage( string message, SocketAsyncEventArgs socketAsyncEventArgs )
    {
      if ( string.IsNullOrWhiteSpace( message ) )
        return RaiseError( "No command given." );

      // This check runs before curly quotes are normalised, so only a straight single quote after
      // "key=" triggers it.
      var invalidCommands = this.invalidCommandRegex.Matches(message);
      if (invalidCommands.Count > 0)
        return RaiseError("Command not in correct format.");

      var command = new Command { ProcessReturn = ProcessReturn, SocketAsyncEventArgs = socketAsyncEventArgs };
      // Typographic double quotes are turned into straight ones so that pasted text still matches
      // the pair pattern.
      message = message.Replace( '”', '"' ).Replace( '“', '"' );
      var matches = this.commandRegex.Matches( message );

      foreach ( Match match in matches )
      {
        var key = match.Groups["key"].Value;
        Action< Command, string > setter;
        // Pairs are applied in order, so a repeated key overwrites the earlier value, and the
        // first unknown key stops parsing.
        if ( propertySetters.TryGetValue( key, out setter ) )
        {
          var value = match.Groups["value"].Value;
          try
          {
            setter( command, value );
          }
          catch ( Exception ex )
          {
            return RaiseError( "Failed to assign " + value + " to " + key + ". " + ex.Message );
          }
        }
        else
          return RaiseError( "Unknown property '" + key + "'" );
      }

      // Setters only assign values, so the combination rules such as exactly one id are checked
      // once every pair is applied.
      return !command.IsOK ? RaiseError( command.GetFirstError() ) : RaiseNewCommand( command );
    }

    public void ProcessReturn( ReturnMessage returnMessage, SocketAsyncEventArgs socketAsyncEventArgs )
    {
      var userToken = ( RrHubAsyncUserToken )socketAsyncEventArgs.UserToken;

      logger.Trace( $"Return to client at {( ( IPEndPoint )userToken.Socket.RemoteEndPoint ).Address}: {returnMessage.ToString()}" );

      // Clearing InMessage keeps the reply's request bytes from being prepended to the next
      // message.
      userToken.InMessage.Clear();
      userToken.BytesSent = 0;
      userToken.OutMessage = Encoding.UTF8.GetBytes( returnMessage.Message );
      base.SetupSend( socketAsyncEventArgs );
    }

    private ReturnMessage RaiseError( string message )
    {
      logger.Error( message );
      return new ReturnMessage( message ); 
    }

    private ReturnMessage RaiseNewCommand( Command command )
    {
      // Without a subscriber, a valid command still gets an empty reply rather than none.
      return NewCommand == null ? new ReturnMessage( "" ) : NewCommand( command );
    }
  }
}
