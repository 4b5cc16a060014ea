/*
 * Connects a device session to SIMPL# Pro. Panel-facing methods check their input, build JSON
 * argument objects and send them through Execute to the session. OnStateChanged passes each new
 * canonical state to whichever callback delegates are assigned. Attach replaces the StateChanged
 * subscription and pushes the current state at once; commands first check for an attached session.
 * Several panel cursors live in fields here: preset, Multiview, recorder and E3 pages, the dock
 * output, the canvas target, the pending preset and the E3 confirmation. Each Publish method
 * clamps its page to the data before sending rows.
 */
using System;
using System.Globalization;
using Torsaren.E3.Crestron.Core;

namespace Torsaren.E3.Crestron.Runtime
{
  /// <summary>
  /// Event bridge that projects a device session's state to SIMPL# Pro
  /// callbacks and forwards panel commands to the device.
  /// </summary>
  public sealed class E3RuntimeBridge : IDisposable
  {
    /// <summary>
    /// Holds the device session. Every method reads it through _bridge.Session and treats null as
    /// not attached.
    /// </summary>
    private readonly TorsarenBridge _bridge=new TorsarenBridge();
    /// <summary>
    /// Kept apart from _bridge.Session so that Unsubscribe removes the handler from the same
    /// session it was added to, even after _bridge has switched to another one.
    /// </summary>
    private DeviceSession _subscribedSession;
    /// <summary>
    /// Set when Configure throws and cleared when it succeeds. While it is set, Connect returns
    /// silently, because Configure has already reported the error.
    /// </summary>
    private bool _configurationFailed;

    public TorsarenConnectionCallback ConnectionCallback { get; set; }
    public TorsarenDeviceCallback DeviceCallback { get; set; }
    public TorsarenOperationCallback OperationCallback { get; set; }
    public TorsarenDataCallback DataCallback { get; set; }
    public TorsarenPresetCallback PresetCallback { get; set; }
    public TorsarenOutputCallback OutputCallback { get; set; }
    public TorsarenEncoderCallback EncoderCallback { get; set; }
    public TorsarenDecoderCallback DecoderCallback { get; set; }
    public TorsarenTallyCallback TallyCallback { get; set; }
    public TorsarenRecordCallback RecordCallback { get; set; }
    public TorsarenSystemCallback SystemCallback { get; set; }

    public E3RuntimeBridge()
    {
      E3Runtime.Initialize();
    }

    /// <summary>
    /// Order matters. A pending E3 confirmation and the E3 snapshot are cleared first, so nothing
    /// from the previous device can be confirmed or read. The old handler is detached before
    /// _bridge switches sessions. The final OnStateChanged call publishes the new session's current
    /// state at once instead of waiting for its first change.
    /// </summary>
    public void Attach(string sessionKey)
    {
      E3Cancel();
      e3Snapshot=JsonValue.Object();
      Unsubscribe();
      _bridge.Attach(sessionKey);
      _subscribedSession=_bridge.Session;
      _subscribedSession.StateChanged+=OnStateChanged;
      OnStateChanged(_subscribedSession.State);
    }

    public void Configure(string endpoint,string username,string password,
      string language,ushort useHttps,ushort allowSelfSigned,string adapterOverride)
    {
      try
      {
        // On success the failure flag is cleared, so a later Connect goes ahead.
        _bridge.Configure(endpoint,username,password,language,useHttps,allowSelfSigned,adapterOverride);
        _configurationFailed=false;
      }
      catch(Exception ex)
      {
        _configurationFailed=true;
        // An exception message of exactly "SessionConflict" maps to SessionConflict. Any other
        // exception maps to InvalidParameter, and both are reported as an Idle, unauthenticated
        // "Auto" connection state.
        CanonicalError error=ex.Message=="SessionConflict" ?
          CanonicalError.SessionConflict : CanonicalError.InvalidParameter;
        // The callback property is copied to a local before the null test, as with every callback
        // here, so the test and the call see the same delegate.
        TorsarenConnectionCallback callback=ConnectionCallback;
        if(callback!=null)
        {
          callback((ushort)ConnectionPhase.Idle,0,"Auto",(ushort)error,
            error==CanonicalError.SessionConflict ?
              "This Session_Key is already configured for another device or account." :
              "Attach a session and provide valid device connection settings.");
        }
      }
    }

    public void Connect()
    {
      if(_configurationFailed)
        return;
      try
      {
        // Any exception from connecting is reported as InvalidParameter with a hint to configure
        // first. The exception text itself is not passed on.
        _bridge.Connect();
      }
      catch(Exception)
      {
        TorsarenConnectionCallback callback=ConnectionCallback;
        if(callback!=null)
        {
          callback((ushort)ConnectionPhase.Idle,0,"Auto",
            (ushort)CanonicalError.InvalidParameter,
            "Configure the device connection before connecting.");
        }
      }
    }
    public void Disconnect() { _bridge.Disconnect(); }
    public void Refresh() { _bridge.Refresh(); }
    public void SetPollingInterval(ushort seconds) { _bridge.SetPollingInterval(seconds); }

    public ushort Supports(string capability)
    {
      // Returns 1 or 0 for SIMPL digital use. Without a session the result is 0.
      return _bridge.Session!=null && _bridge.Session.State.Capabilities.Supports(capability) ? (ushort)1 : (ushort)0;
    }
    public ushort PresetCount()
    {
      // Math.Min keeps a list longer than 65535 from wrapping when it is cast to ushort;
      // OutputCount below does the same.
      return _bridge.Session==null ? (ushort)0 : (ushort)Math.Min(ushort.MaxValue,_bridge.Session.State.Presets.Count);
    }
    public ushort OutputCount()
    {
      return _bridge.Session==null ? (ushort)0 : (ushort)Math.Min(ushort.MaxValue,_bridge.Session.State.Outputs.Count);
    }
    public string FourKOwner() { return _bridge.Session==null ? string.Empty : Safe(_bridge.Session.State.FourKOutputId); }
    public void RecallPreset(ushort id)
    {
      // The id is a number, so the argument text is built by hand. Execute parses it back and
      // applies the pending-preset bookkeeping.
      Execute((ushort)DeviceOperation.RecallPreset,"{\"id\":"+id.ToString()+"}");
    }
    public void SetMode(string mode)
    {
      Execute((ushort)DeviceOperation.SetMode,
        JsonValue.Object().Set("mode",JsonValue.From(mode)).ToString());
    }

    /// <summary>
    /// This is the path for every device command. It checks the session and that the ushort names a
    /// defined DeviceOperation, then parses the arguments and adds preset and signal-group data.
    /// The command is queued at High priority, and on completion the result goes to
    /// OperationCallback and, for successes, to DataCallback. Early failures go straight to
    /// ReportOperationFailure with the raw operation number.
    /// </summary>
    public void Execute(ushort operation,string argumentsJson)
    {
      DeviceOperation op=(DeviceOperation)operation;
      if(_bridge.Session==null)
      {
        ReportOperationFailure(operation,CanonicalError.Offline,"Attach a session first.");
        return;
      }
      // Enum.IsDefined rejects numbers that have no DeviceOperation member, which the plain cast
      // above accepts.
      if(!Enum.IsDefined(typeof(DeviceOperation),op))
      {
        ReportOperationFailure(operation,CanonicalError.Unsupported,"Unknown device operation.");
        return;
      }

      JsonValue arguments;
      try
      {
        // Null or empty text means no arguments and becomes an empty object.
        arguments=string.IsNullOrEmpty(argumentsJson) ? JsonValue.Object() : JsonValue.Parse(argumentsJson);
      }
      catch(Exception)
      {
        ReportOperationFailure(operation,CanonicalError.InvalidParameter,
          "Arguments_JSON must be a valid JSON object.");
        return;
      }
      // Valid JSON that is not an object, such as [1] or 5, is rejected apart from parse errors.
      if(arguments.Kind!=JsonKind.Object)
      {
        ReportOperationFailure(operation,CanonicalError.InvalidParameter,
          "Arguments_JSON must be a JSON object.");
        return;
      }
      // The pending-preset sequence is taken before the command is queued, so the completion can
      // tell whether it belongs to the latest recall.
      int presetSequence=op==DeviceOperation.RecallPreset ? BeginPresetRequest(arguments) : 0;
      // On single-window docks the SourceId of the recalled preset is added as expected_stream_id.
      // For example, recalling {"id":3} where preset 3 has SourceId "s7" sends
      // {"id":3,"expected_stream_id":"s7"}. With no matching preset the arguments are left
      // unchanged.
      if(op==DeviceOperation.RecallPreset && _bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
      {
        foreach(var preset in _bridge.Session.State.Presets)
          if(preset.Id==arguments.Get("id").AsInt(-1))
            arguments.Set("expected_stream_id",JsonValue.From(preset.SourceId));
      }
      // The group key is "simpl:" plus the operation name. For per-output operations the output id
      // is appended, or the interface when id is absent. For example, SetOutput with {"id":"HDMI"}
      // gives "simpl:SetOutput:HDMI", so each output gets its own group.
      string signalGroup="simpl:"+op.ToString();
      if(op==DeviceOperation.SetOutput || op==DeviceOperation.SetOutputAudio || op==DeviceOperation.SetOutputResolution)
        signalGroup+=":"+arguments.Get("id").AsString(arguments.Get("interface").AsString(""));
      // Sessions with the E3Encoder, Multiview or RecorderChannels capability pass a null group;
      // all others pass the computed key.
      _bridge.Session.Execute(op,arguments,QueuePriority.High,
        _bridge.Session.State.Capabilities.Supports("E3Encoder") || _bridge.Session.State.Capabilities.Supports("Multiview") ||
          _bridge.Session.State.Capabilities.Supports("RecorderChannels") ? null : signalGroup,
        (completed,result)=> {
          // The completion clears the pending preset only if no newer recall has started since
          // (see CompletePresetRequest).
          if(op==DeviceOperation.RecallPreset)
            CompletePresetRequest(presetSequence);
          TorsarenOperationCallback operationCallback=OperationCallback;
          if(operationCallback!=null)
            operationCallback((ushort)completed,(ushort)(result.Success ? 1 : 0),
              (ushort)result.Error,Safe(result.Message));
          TorsarenDataCallback dataCallback=DataCallback;
          if(dataCallback!=null && result.Success)
            dataCallback((ushort)completed,SafeLong(JsonRedactor.Redact(result.Data).ToString()));
        });
    }

    /// <summary>
    /// Reports a failure that never reached the device: the operation number, success 0, the error
    /// code and the message.
    /// </summary>
    private void ReportOperationFailure(ushort operation,
      CanonicalError error,string message)
    {
      TorsarenOperationCallback callback=OperationCallback;
      if(callback!=null)
        callback(operation,0,(ushort)error,message);
    }
    /// <summary>
    /// Runs on each session state change and once from Attach. It sends connection and device info,
    /// then the preset and output lists, then the preset, Multiview, dock, recorder and E3
    /// projections, then encoder, decoder, tally, record and system values. Strings go through Safe
    /// and numbers through Word or Flag, so SIMPL gets bounded values.
    /// </summary>
    private void OnStateChanged(CanonicalState state)
    {
      TorsarenConnectionCallback connection=ConnectionCallback;
      if(connection!=null)
        connection((ushort)state.Connection,(ushort)(state.Authenticated ? 1 : 0),
          state.Adapter.ToString(),(ushort)state.Error,Safe(state.ErrorMessage));

      TorsarenDeviceCallback device=DeviceCallback;
      if(device!=null)
        device(Safe(state.Device.Model),Safe(state.Device.Hostname),
          Safe(state.Device.Firmware),Safe(state.Device.HardwareVersion),
          Safe(state.Device.SerialNumber),(ushort)state.Mode,(ushort)(state.Revision & 0xffff));

      TorsarenPresetCallback presetCallback=PresetCallback;
      if(presetCallback!=null)
      {
        // A call with index 0 and empty values comes before the rows.
        presetCallback(0,0,string.Empty,0);
        // At most 100 presets are sent, indexed 1 to 100 by their position in the list, not by
        // preset Id.
        int count=state.Presets.Count > 100 ? 100 : state.Presets.Count;
        for(int i=0;i<count;i++)
        {
          PresetInfo preset=state.Presets[i];
          presetCallback((ushort)(i+1),(ushort)preset.Id,Safe(preset.Name),
            (ushort)(preset.Current ? 1 : 0));
        }
      }

      TorsarenOutputCallback outputCallback=OutputCallback;
      if(outputCallback!=null)
      {
        // Outputs follow the same pattern: an index-0 call first, then at most 16 rows.
        outputCallback(0,string.Empty,string.Empty,0,string.Empty,string.Empty);
        int count=state.Outputs.Count > 16 ? 16 : state.Outputs.Count;
        for(int i=0;i<count;i++)
        {
          OutputInfo output=state.Outputs[i];
          outputCallback((ushort)(i+1),Safe(output.Id),Safe(output.Type),
            (ushort)(output.Connected ? 1 : 0),Safe(output.ConfiguredResolution),
            Safe(output.ActualResolution));
        }
      }
      PublishPresetNavigation(state);
      PublishMultiview(state);
      PublishDock(state);
      PublishRecorder(state);
      PublishE3(state);

      EncoderState encoder=state.Encoder;
      TorsarenEncoderCallback encoderCallback=EncoderCallback;
      if(encoderCallback!=null)
        encoderCallback(Flag(encoder.InputSignal),Safe(encoder.InputSource),
          Safe(encoder.SourceResolution),Safe(encoder.FrameRate),Safe(encoder.Codec),
          Word(encoder.Bitrate),Flag(encoder.NdiHighBandwidthActive),
          Flag(encoder.NdiHxActive),Word(encoder.Connections),Safe(encoder.Status));

      DecoderState decoder=state.Decoder;
      TorsarenDecoderCallback decoderCallback=DecoderCallback;
      if(decoderCallback!=null)
        decoderCallback(Safe(decoder.SourceId),Safe(decoder.SourceName),Safe(decoder.SourceUrl),
          Flag(decoder.Online),Safe(decoder.SourceType),Safe(decoder.Resolution),Safe(decoder.FrameRate),
          Safe(decoder.Codec),Word(decoder.Bitrate),Word(decoder.AudioSampling),
          Word(decoder.AudioChannels),Safe(decoder.Status),Safe(decoder.Warning));

      TorsarenTallyCallback tallyCallback=TallyCallback;
      if(tallyCallback!=null)
        tallyCallback(Flag(state.Tally.Program),Flag(state.Tally.Preview));

      TorsarenRecordCallback recordCallback=RecordCallback;
      if(recordCallback!=null)
        recordCallback(Flag(state.Record.Recording),Flag(state.Record.StorageReady),
          Word(state.Record.StorageFreeMegabytes),Safe(state.Record.Status));

      TorsarenSystemCallback systemCallback=SystemCallback;
      if(systemCallback!=null)
        systemCallback(Word(state.System.CpuPercent),Word(state.System.MemoryPercent),
          Word(state.System.DiskPercent),Word(state.System.TemperatureCelsius),
          Flag(state.System.MaintenanceEnabled));
    }

    /// <summary>
    /// Maps null or empty to empty and truncates to 255 characters, so a 300-character name arrives
    /// as its first 255.
    /// </summary>
    private static string Safe(string value)
    {
      if(string.IsNullOrEmpty(value))
        return string.Empty;
      return value.Length <= 255 ? value : value.Substring(0,255);
    }

    /// <summary>
    /// Same as Safe with an 8192-character cap, for JSON payloads.
    /// </summary>
    private static string SafeLong(string value)
    {
      if(string.IsNullOrEmpty(value))
        return string.Empty;
      return value.Length <= 8192 ? value : value.Substring(0,8192);
    }

    private static ushort Flag(bool value)
    {
      return (ushort)(value ? 1 : 0);
    }

    /// <summary>
    /// Clamps a double into 0..65535 and drops fractions: -3 gives 0, 70000 gives 65535 and 12.9
    /// gives 12.
    /// </summary>
    private static ushort Word(double value)
    {
      if(value<=0)
        return 0;
      if(value>=ushort.MaxValue)
        return ushort.MaxValue;
      return (ushort)value;
    }

    private void Unsubscribe()
    {
      // Detaches only from the session recorded at subscribe time and then clears it, so a second
      // call does nothing.
      if(_subscribedSession!=null)
        _subscribedSession.StateChanged-=OnStateChanged;
      _subscribedSession=null;
    }

    public void Dispose()
    {
      // Detaches the state handler first, then disposes the bridge.
      Unsubscribe();
      _bridge.Dispose();
    }
    public TorsarenDockOutputCallback DockOutputCallback { get; set; }
    public TorsarenDockStatusCallback DockStatusCallback { get; set; }
    public TorsarenDockResolutionCallback DockResolutionCallback { get; set; }
    public TorsarenDockPresetStatusCallback DockPresetStatusCallback { get; set; }
    /// <summary>
    /// The dock output selected for ApplyDockOutput and for the resolution rows; it is one of USB,
    /// HDMI or DP.
    /// </summary>
    private string _dockOutput="USB";
    public void SelectDockOutput(ushort slot)
    {
      // Failures here are reported under SetOutput, the operation ApplyDockOutput sends.
      if(slot<1 || slot>3) { ReportOperationFailure((ushort)DeviceOperation.SetOutput,CanonicalError.InvalidParameter,"Output selection must be 1=USB, 2=HDMI or 3=DP."); return; }
      // Slot 1, 2 or 3 maps to USB, HDMI or DP. Only local state changes and the dock rows are
      // republished; nothing is sent until ApplyDockOutput.
      _dockOutput=new string[]{"USB","HDMI","DP"}[slot-1];
      if(_bridge.Session!=null) PublishDock(_bridge.Session.State);
    }
    /// <summary>
    /// Sends SetOutput for the selected dock output. USB gets only id and audio_enable. HDMI and DP
    /// also carry resolution and, when it is not empty, color_sampling.
    /// </summary>
    public void ApplyDockOutput(string resolution,ushort audio,string color)
    {
      if(!DockReady((ushort)DeviceOperation.SetOutput)) return;
      JsonValue args=JsonValue.Object().Set("id",JsonValue.From(_dockOutput))
        .Set("audio_enable",JsonValue.From(audio!=0));
      if(_dockOutput!="USB")
      {
        args.Set("resolution",JsonValue.From(resolution));
        if(!string.IsNullOrEmpty(color)) args.Set("color_sampling",JsonValue.From(color));
      }
      Execute((ushort)DeviceOperation.SetOutput,args.ToString());
    }
    public void SetDockGain(string gain)
    {
      if(!DockReady((ushort)DeviceOperation.SetOutputGain)) return;
      double value;
      // The gain text is parsed with the invariant culture, so "-3.5" works in any locale.
      // Non-numbers, NaN, infinities and values outside -40 to +20 are rejected before anything is
      // sent.
      if(!double.TryParse(gain,NumberStyles.Float,CultureInfo.InvariantCulture,out value)
          || double.IsNaN(value) || double.IsInfinity(value) || value<-40 || value>20)
      { ReportOperationFailure((ushort)DeviceOperation.SetOutputGain,CanonicalError.InvalidParameter,"Gain must be a number from -40 to +20 dB."); return; }
      Execute((ushort)DeviceOperation.SetOutputGain,JsonValue.Object().Set("gain",JsonValue.From(value)).ToString());
    }
    public void SetDockFourK(string target)
    {
      // The target is upper-cased, with null treated as empty, so "hdmi" is sent as "HDMI".
      if(DockReady((ushort)DeviceOperation.SetFourKOwner)) Execute((ushort)DeviceOperation.SetFourKOwner,JsonValue.Object().Set("interface",JsonValue.From((target??"").ToUpperInvariant())).ToString());
    }
    public void ApplyDockResolutionSlot(ushort slot,ushort audio,string color)
    {
      // Looks up a one-based row among the Qsys resolutionChoices and applies its id to the
      // selected dock output, which must not be USB. For example, slot 2 with choices [a,b,c]
      // applies b's id.
      if(!DockReady((ushort)DeviceOperation.SetOutput)) return;
      if(_dockOutput=="USB") { ReportOperationFailure((ushort)DeviceOperation.SetOutput,CanonicalError.Unsupported,"USB resolution is negotiated by the host."); return; }
      JsonValue choices=_bridge.Session.State.Qsys.Get("resolutionChoices");
      // Slot 0, or a slot past the number of reported choices, is rejected.
      if(slot<1 || slot>choices.ArrayValue.Count) { ReportOperationFailure((ushort)DeviceOperation.SetOutput,CanonicalError.InvalidParameter,"Select a reported resolution row."); return; }
      ApplyDockOutput(choices.ArrayValue[slot-1].Get("id").AsString(""),audio,color);
    }
    /// <summary>
    /// Gate for every dock command. It needs an attached session, an Online connection and the
    /// SingleWindowDock capability, and reports Offline or Unsupported under the given operation.
    /// </summary>
    private bool DockReady(ushort operation)
    {
      if(_bridge.Session==null || _bridge.Session.State.Connection!=ConnectionPhase.Online)
      { ReportOperationFailure(operation,CanonicalError.Offline,"Connect the device first."); return false; }
      if(!_bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
      { ReportOperationFailure(operation,CanonicalError.Unsupported,"This session does not support a single-window dock."); return false; }
      return true;
    }
    private void PublishDock(CanonicalState state)
    {
      // Sends nothing when no dock callback is assigned. When the device is not online or lacks
      // the dock capability, the rows are still sent but blank.
      if(DockOutputCallback==null && DockStatusCallback==null && DockResolutionCallback==null && DockPresetStatusCallback==null) return;
      bool ready=state.Connection==ConnectionPhase.Online && state.Capabilities.Supports("SingleWindowDock");
      string[] names={"USB","HDMI","DP"};
      if(DockOutputCallback!=null) for(int slot=1;slot<=names.Length;slot++)
      {
        JsonValue output=JsonValue.Null();
        // Finds the Qsys output whose id matches this slot's name; the last match wins. With no
        // match, output stays Null and its fields read as the given defaults.
        if(ready) foreach(var candidate in state.Qsys.Get("outputs").ArrayValue) if(candidate.Get("id").AsString("")==names[slot-1]) output=candidate;
        bool configured=output.Kind==JsonKind.Object;
        // Slot 1 (USB) counts as connected when usb_port is above 0; HDMI and DP use their
        // connected flag. The codec is sent only for USB.
        DockOutputCallback((ushort)slot,names[slot-1],Flag(configured),
          Flag(slot==1 ? output.Get("usb_port").AsInt(0)>0 : output.Get("connected").AsBoolean(false)),
          Flag(output.Get("audio_enable").AsBoolean(false)),Safe(output.Get("resolution").AsString("")),
          Safe(output.Get("actual_resolution").AsString("")),Safe(output.Get("color_sampling").AsString("")),
          slot==1 ? Safe(output.Get("codec").AsString("")) : "",Word(output.Get("usb_port").AsInt(0)),
          output.Get("audio_sampling").AsString(""),output.Get("audio_channels").AsString(""));
      }
      // Status carries the 4K owner, the OutputGain, UptimeSeconds and Temperature feedback, and
      // whether the session has authentication disabled. All of these are blank or 0 when the dock
      // is not ready.
      if(DockStatusCallback!=null) DockStatusCallback(ready ? Safe(state.FourKOutputId) : "",ready ? GetFeedback("OutputGain") : "",
        ready ? GetFeedback("UptimeSeconds") : "",ready ? GetFeedback("Temperature") : "",Flag(ready && _bridge.Session.AuthenticationDisabled));
      if(DockResolutionCallback!=null)
      {
        JsonValue choices=state.Qsys.Get("resolutionChoices");
        // known is true only when the selected dock output appears in the session's output list.
        bool known=false; if(ready) foreach(var output in state.Outputs) if(output.Id==_dockOutput) known=true;
        // Eight resolution rows are always sent. A row is enabled only if the output is known and
        // not USB, the choice exists, and either the choice needs no 4K owner or the selected
        // output is the current owner.
        for(int slot=1;slot<=8;slot++)
        {
          JsonValue choice=ready && slot<=choices.ArrayValue.Count ? choices.ArrayValue[slot-1] : JsonValue.Null();
          bool enabled=known && _dockOutput!="USB" && choice.Kind==JsonKind.Object &&
            (!choice.Get("requires_4k_owner").AsBoolean(false) || state.FourKOutputId==_dockOutput);
          DockResolutionCallback((ushort)slot,choice.Get("id").AsString(""),Flag(enabled));
        }
      }
      // Ten preset status rows follow the quick-preset page: page 2, slot 3 looks up preset id
      // (2-1)*10+3 = 13.
      if(DockPresetStatusCallback!=null) for(int slot=1;slot<=10;slot++)
      {
        PresetInfo preset=ready ? FindPreset(state,(_presetPage-1)*10+slot) : null;
        DockPresetStatusCallback((ushort)slot,preset==null ? "" : preset.Status);
      }
    }
    public E3StateHandler E3StateCallback { get; set; }
    /// <summary>
    /// The last published E3 snapshot. Every E3 getter reads from it rather than from live state,
    /// and Attach resets it to an empty object.
    /// </summary>
    private JsonValue e3Snapshot=JsonValue.Object();

    private void PublishE3(CanonicalState state)
    {
      // Only sessions with the E3Encoder capability refresh the snapshot.
      if(!state.Capabilities.Supports("E3Encoder"))
        return;
      e3Snapshot=E3PublicSnapshot(state.E3);
      // Leaving Online clears any pending mode or reboot request, so a confirm after a drop counts
      // as expired.
      if(state.Connection!=ConnectionPhase.Online)
      {
        pendingMode="";
        pendingReboot=false;
        confirmationExpires=0;
      }
      E3StateHandler callback=E3StateCallback;
      // Only the low 16 bits of the revision are passed, as for the device callback.
      if(callback!=null) callback((ushort)(state.Revision & 0xffff));
    }

    /// <summary>
    /// Copies the encoder state, keeps only the listed stream and disk fields
    /// and returns the redacted result.
    /// </summary>
    public static JsonValue E3PublicSnapshot(JsonValue original)
    {
      // Works on a copy, so the session's E3 state is not modified. Each channel's streams array
      // is rebuilt with only the seven listed fields.
      JsonValue value=E3Adapter.Copy(original);
      JsonValue channels=value.Get("channels");
      foreach(var channelPair in channels.ObjectValue)
      {
        JsonValue streams=JsonValue.Array();
        foreach(JsonValue source in channelPair.Value.Get("streams").ArrayValue)
        {
          JsonValue safe=JsonValue.Object();
          foreach(string field in new string[] { "id","name","type","enable","status","bindVideo","bindAudio" })
            safe.Set(field,source.Get(field));
          streams.Add(safe);
        }
        channelPair.Value.Set("streams",streams);
      }
      // Disks are rebuilt from the original rather than the copy, as a map from disk key to rows
      // that hold only name, choose, status and free. The whole result is then redacted.
      JsonValue disks=JsonValue.Object();
      foreach(var disk in original.Get("disks").ObjectValue)
      {
        JsonValue rows=JsonValue.Array();
        foreach(JsonValue source in disk.Value.ArrayValue)
        {
          JsonValue safe=JsonValue.Object();
          foreach(string field in new string[] { "name","choose","status","free" })
            safe.Set(field,source.Get(field));
          rows.Add(safe);
        }
        disks.Set(disk.Key,rows);
      }
      value.Set("disks",disks);
      return JsonRedactor.Redact(value);
    }

    public string E3Snapshot() { return e3Snapshot.ToString(); }
    public void E3Select(ushort channel,ushort bank)
    {
      // Accepts channel 1-4 and bank 1-2. Anything else marks the selection invalid and keeps the
      // previous channel and bank, so E3CheckSelection rejects commands until a valid call.
      e3SelectionValid=channel>=1 && channel<=4 && bank>=1 && bank<=2;
      if(!e3SelectionValid)
        return;
      // A valid selection resets the stream page to 1 and signals E3StateCallback with revision 0.
      e3Channel=channel; e3Bank=bank; e3Page=1;
      if(E3StateCallback!=null) E3StateCallback(0);
    }

    private bool E3CheckSelection(ushort operation)
    {
      if(e3SelectionValid)
        return true;
      ReportOperationFailure(operation,CanonicalError.InvalidParameter,
        "Set Channel to 1-4 and Bank to 1-2 before sending commands.");
      return false;
    }

    /// <summary>
    /// Page 0 is raised to 1. The upper bound is applied later by E3CurrentPage.
    /// </summary>
    public void E3Page(ushort page) { e3Page=page<1 ? (ushort)1 : page; if(E3StateCallback!=null) E3StateCallback(0); }
    public void E3StepPage(ushort next)
    {
      // A nonzero next steps forward; zero steps back, never below page 1.
      E3Page(next!=0 ? (ushort)Math.Min(ushort.MaxValue,e3Page+1) : (ushort)Math.Max(1,e3Page-1));
    }

    private JsonValue E3Value(string path)
    {
      JsonValue node=e3Snapshot;
      // Swaps in the selected channel and bank before walking the path. With channel 2 and bank 2,
      // "channel.video.bank.codec" becomes "channels.<second Channels entry>.video.sub.codec", and
      // each dot-separated part is then looked up in turn.
      path=path.Replace("channel.","channels."+E3Adapter.Channels[e3Channel-1]+".")
        .Replace(".bank.",e3Bank==1 ? ".main." : ".sub.");
      foreach(string part in path.Split('.')) node=node.Get(part);
      return node;
    }
    public string E3Text(string path) { return E3Value(path).AsString(""); }
    public ushort E3Word(string path) { return Word(E3Value(path).AsInt(0)); }
    public ushort E3Bit(string path) { return Flag(E3Value(path).BooleanValue); }
    public ushort E3Valid(string path) { return Flag(E3Value(path).Kind!=JsonKind.Null); }
    public string E3Input(ushort channel)
    {
      if(channel<1 || channel>4) return "";
      string id=E3Adapter.Channels[channel-1];
      JsonValue source=e3Snapshot.Get("channels").Get(id),input=source.Get("input");
      // Builds "ID | signal | format | audio source / sampling Hz". It uses width x height when
      // format is absent, and "unknown" or "?" for missing values; a channel outside 1-4 gives
      // empty text.
      return id.ToUpperInvariant()+" | "+input.Get("signal").AsString("unknown")+" | "+
        input.Get("format").AsString(input.Get("width").AsString("?")+"x"+input.Get("height").AsString("?"))+
        " | audio "+source.Get("audio").Get("source").AsString("?")+" / "+source.Get("audio").Get("sampling").AsString("?")+" Hz";
    }
    public ushort E3Active(ushort channel)
    {
      return channel<1 || channel>4 ? (ushort)0 : Flag(e3Snapshot.Get("active").Get(E3Adapter.Channels[channel-1]).BooleanValue);
    }
    public string E3Mix() { return e3Snapshot.Get("mix").ToString(); }
    public string E3Storage() { return e3Snapshot.Get("disks").ToString(); }
    public ushort E3StorageReady() { return Flag(E3Adapter.StorageReady(e3Snapshot.Get("disks"))); }
    public ushort E3AnyRecording()
    {
      // Returns 1 as soon as any channel's record status reads true.
      foreach(var channel in e3Snapshot.Get("channels").ObjectValue)
        if(channel.Value.Get("record").Get("status").BooleanValue) return 1;
      return 0;
    }

    public ushort E3StreamCount()
    {
      return Word(E3Value("channel.streams").ArrayValue.Count);
    }
    /// <summary>
    /// Six stream rows per page and at least one page: 13 streams give (13+5)/6 = 3 pages.
    /// </summary>
    public ushort E3Pages() { return Word(Math.Max(1,(E3StreamCount()+5)/6)); }
    /// <summary>
    /// Reading the current page also clamps the stored page to the page count, so a shrinking
    /// stream list pulls the page back.
    /// </summary>
    public ushort E3CurrentPage() { e3Page=Math.Min(e3Page,E3Pages()); return e3Page; }
    private JsonValue E3Row(ushort row)
    {
      // Zero-based offset into the streams: page 2, row 3 gives (2-1)*6+3-1 = 8. Rows outside 1-6,
      // or offsets past the end, give Null.
      int offset=(E3CurrentPage()-1)*6+row-1;
      JsonValue streams=E3Value("channel.streams");
      return row<1 || row>6 || offset>=streams.ArrayValue.Count ? JsonValue.Null() : streams.ArrayValue[offset];
    }
    public string E3StreamText(ushort row,string field) { return E3Row(row).Get(field).AsString(""); }
    public ushort E3StreamPresent(ushort row) { return Flag(E3Row(row).Kind==JsonKind.Object); }
    public ushort E3StreamEnabled(ushort row) { return Flag(E3Row(row).Get("enable").BooleanValue); }
    /// <summary>
    /// Common channel and bank arguments for E3 commands; bank 1 becomes "main" and any other bank
    /// "sub".
    /// </summary>
    private JsonValue E3Args()
    {
      return JsonValue.Object().Set("channel",JsonValue.From(E3Adapter.Channels[e3Channel-1]))
        .Set("bank",JsonValue.From(e3Bank==1 ? "main" : "sub"));
    }

    public void E3ApplyVideo(string codec,string rateControl,string bitrate,string width,string height,string fps,ushort gop)
    {
      if(!E3CheckSelection((ushort)DeviceOperation.E3SetVideo)) return;
      int bitrateValue,widthValue,heightValue;
      // Bitrate, width and height must parse as integers. Codec, rate control and fps pass as
      // text, and gop as a number.
      if(!int.TryParse(bitrate,out bitrateValue) || !int.TryParse(width,out widthValue) || !int.TryParse(height,out heightValue))
      { ReportOperationFailure((ushort)DeviceOperation.E3SetVideo,CanonicalError.InvalidParameter,"Bitrate and dimensions must be integers."); return; }
      Execute((ushort)DeviceOperation.E3SetVideo,E3Args()
        .Set("codec",JsonValue.From(codec)).Set("rateControl",JsonValue.From(rateControl))
        .Set("bitrate",JsonValue.From(bitrateValue)).Set("width",JsonValue.From(widthValue))
        .Set("height",JsonValue.From(heightValue)).Set("fps",JsonValue.From(fps))
        .Set("gop",JsonValue.From(gop)).ToString());
    }
    public void E3Stream(ushort row,ushort start)
    {
      if(!E3CheckSelection((ushort)DeviceOperation.SetStream)) return;
      // Acts on the stream shown in the visible row and sends its id. An empty row is reported
      // with a hint to refresh.
      JsonValue current=E3Row(row);
      if(current.Kind!=JsonKind.Object)
      { ReportOperationFailure((ushort)DeviceOperation.SetStream,CanonicalError.InvalidParameter,"Stream row is empty; refresh the list."); return; }
      Execute((ushort)DeviceOperation.SetStream,E3Args().Set("id",current.Get("id")).Set("enable",JsonValue.From(start!=0)).ToString());
    }
    public void E3Record(ushort start)
    {
      DeviceOperation op=start!=0 ? DeviceOperation.StartRecord : DeviceOperation.StopRecord;
      if(!E3CheckSelection((ushort)op)) return;
      Execute((ushort)op,E3Args().ToString());
    }
    public void E3ApplyRecordSettings(string format,string prefix,string split,ushort limit)
    {
      // Sent without channel or bank and without the selection check.
      Execute((ushort)DeviceOperation.E3SetRecordSettings,JsonValue.Object().Set("format",JsonValue.From(format))
        .Set("prefix",JsonValue.From(prefix)).Set("split",JsonValue.From(split)).Set("limit",JsonValue.From(limit)).ToString());
    }
    public void E3Rename(string name)
    {
      Execute((ushort)DeviceOperation.SetDeviceName,JsonValue.Object().Set("name",JsonValue.From(name)).ToString());
    }

    /// <summary>
    /// Requests a mode change. Confirming within 30 s sends the command.
    /// A reboot has its own confirmation.
    /// </summary>
    public void E3RequestMode(string mode)
    {
      try
      {
        // Wanted serves only as a check here. If it throws, the mode is rejected and any earlier
        // pending request stays as it was.
        E3Adapter.Wanted(mode);
        pendingMode=mode; pendingReboot=false;
        // The request stays valid for 30 seconds by the system clock. A new request replaces any
        // pending one, including a reboot.
        confirmationExpires=new SystemClock().UnixSeconds+30;
      }
      catch { ReportOperationFailure((ushort)DeviceOperation.E3WorkingMode,CanonicalError.InvalidParameter,"Invalid input mode."); }
    }
    public void E3RequestReboot()
    {
      pendingReboot=true; pendingMode="";
      confirmationExpires=new SystemClock().UnixSeconds+30;
    }
    public ushort E3ConfirmationPending()
    {
      // Pending while the expiry is set and not yet passed; the second test keeps the cleared
      // value 0 from counting.
      return Flag(confirmationExpires>=new SystemClock().UnixSeconds && confirmationExpires>0);
    }
    public void E3Cancel() { pendingMode=""; pendingReboot=false; confirmationExpires=0; }
    public void E3Confirm()
    {
      // The pending values are captured and cleared before the check, so a request can be
      // confirmed only once and a second Confirm reports expiry. With nothing pending, the failure
      // is reported under E3WorkingMode.
      string mode=pendingMode; bool reboot=pendingReboot;
      bool valid=E3ConfirmationPending()!=0; E3Cancel();
      if(!valid)
      {
        ReportOperationFailure(reboot ? (ushort)DeviceOperation.E3Reboot : (ushort)DeviceOperation.E3WorkingMode,
          CanonicalError.InvalidParameter,"Confirmation expired; request again within 30 seconds."); return;
      }
      if(reboot) Execute((ushort)DeviceOperation.E3Reboot,"{}");
      else Execute((ushort)DeviceOperation.E3WorkingMode,JsonValue.Object().Set("mode",JsonValue.From(mode)).ToString());
    }
    /// <summary>
    /// E3 cursors. Channel and bank are one-based indexes, starting at channel 1, bank 1 (main) and
    /// page 1.
    /// </summary>
    private ushort e3Channel=1,e3Bank=1,e3Page=1;
    /// <summary>
    /// The selection starts valid, so commands work before any E3Select call.
    /// </summary>
    private bool e3SelectionValid=true, pendingReboot;
    private string pendingMode="";
    private long confirmationExpires;

    public TorsarenListPageCallback ListPageCallback { get; set; }
    public TorsarenListRowCallback ListRowCallback { get; set; }
    public TorsarenCanvasCallback CanvasCallback { get; set; }
    public TorsarenWindowCallback WindowCallback { get; set; }
    /// <summary>
    /// Current one-based page for each Multiview list: index 0 is sources, 1 is preview and 2 is
    /// layouts (kinds 1-3).
    /// </summary>
    private readonly ushort[] _listPages=new ushort[] { 1,1,1 };
    private string _canvasOutput="1";
    private ushort _canvasPosition=1;

    /// <summary>Selects an absolute page of one Multiview list.</summary>
    public void SetMultiviewPage(ushort kind,ushort page)
    {
      if(kind<1 || kind>3) return;
      // Page 0 becomes 1; a page that is too large is clamped by PublishMultiview.
      _listPages[kind-1]=page==0 ? (ushort)1 : page;
      if(_bridge.Session!=null) PublishMultiview(_bridge.Session.State);
    }
    /// <summary>
    /// Word keeps page+1 within 65535.
    /// </summary>
    public void NextMultiviewPage(ushort kind) { if(kind>=1 && kind<=3) SetMultiviewPage(kind,Word(_listPages[kind-1]+1)); }
    public void PreviousMultiviewPage(ushort kind) { if(kind>=1 && kind<=3) SetMultiviewPage(kind,Word(Math.Max(1,_listPages[kind-1]-1))); }
    public void SetCanvasTarget(string outputId,ushort positionId)
    {
      // Stores the target window. When the device is online, SelectWindow is sent for it right
      // away.
      _canvasOutput=outputId??"";
      _canvasPosition=positionId;
      if(_bridge.Session!=null)
      {
        PublishMultiview(_bridge.Session.State);
        if(_bridge.Session.State.Connection==ConnectionPhase.Online)
          Execute((ushort)DeviceOperation.SelectWindow,Target().ToString());
      }
    }
    private JsonValue Target()
    {
      // Base arguments for canvas commands, naming the output and position; callers add their own
      // fields.
      return JsonValue.Object().Set("output_id",JsonValue.From(_canvasOutput)).Set("pos_id",JsonValue.From(_canvasPosition));
    }
    public void TakeSource(string streamId)
    {
      Execute((ushort)DeviceOperation.SelectSource,Target().Set("stream_id",JsonValue.From(streamId)).ToString());
    }
    public void TakePreview(ushort previewId)
    {
      Execute((ushort)DeviceOperation.TakePreview,Target().Set("preview_id",JsonValue.From(previewId)).ToString());
    }
    public void ApplyLayout(ushort layoutId)
    {
      Execute((ushort)DeviceOperation.ApplyLayout,Target().Set("layout_id",JsonValue.From(layoutId)).ToString());
    }
    public void ClearCanvasWindow()
    {
      Execute((ushort)DeviceOperation.ClearWindow,Target().ToString());
    }
    public void AddSourceToPreview(string streamId)
    {
      Execute((ushort)DeviceOperation.AddPreview,JsonValue.Object().Set("stream_id",JsonValue.From(streamId)).ToString());
    }
    public void RemovePreviewEntry(ushort previewId)
    {
      Execute((ushort)DeviceOperation.RemovePreview,JsonValue.Object().Set("preview_id",JsonValue.From(previewId)).ToString());
    }

    public void SelectMultiviewRow(ushort kind,ushort slot)
    {
      // Failures are reported under the operation the kind would send: TakePreview for kind 2,
      // SelectSource for kind 1 and ApplyLayout otherwise.
      ushort failureOperation=kind==2 ? (ushort)DeviceOperation.TakePreview :
        kind==1 ? (ushort)DeviceOperation.SelectSource : (ushort)DeviceOperation.ApplyLayout;
      if(_bridge.Session==null)
      {
        ReportOperationFailure(failureOperation,CanonicalError.Offline,"Attach a session first.");
        return;
      }
      if(!_bridge.Session.State.Capabilities.Supports("Multiview"))
      {
        ReportOperationFailure(failureOperation,CanonicalError.Unsupported,
          "Multiview is unavailable.");
        return;
      }
      if(kind<1 || kind>3 || slot<1 || slot>10)
      {
        ReportOperationFailure(failureOperation,CanonicalError.InvalidParameter,
          "Choose a loaded list row.");
        return;
      }

      JsonValue rows=ListRows(_bridge.Session.State,kind);
      // Slot 4 on page 3 is offset (3-1)*10+3 = 23. Rows past the end of the list are reported as
      // empty.
      int offset=(_listPages[kind-1]-1)*10+(slot-1);
      if(offset>=rows.ArrayValue.Count)
      {
        ReportOperationFailure(failureOperation,CanonicalError.InvalidParameter,
          "This list row is empty.");
        return;
      }
      JsonValue row=rows.ArrayValue[offset];
      // Kind 1 takes the row's source into the target window. Kind 2 takes the preview entry
      // together with its stream_id. Kind 3 applies the row's layout_id.
      if(kind==1)
        TakeSource(row.Get("id").AsString(""));
      else if(kind==2)
        Execute((ushort)DeviceOperation.TakePreview,Target()
          .Set("preview_id",row.Get("id")).Set("stream_id",row.Get("stream_id")).ToString());
      else
        Execute((ushort)DeviceOperation.ApplyLayout,Target().Set("layout_id",row.Get("layout_id")).ToString());
    }

    private static JsonValue ListRows(CanonicalState state,int kind)
    {
      return kind==2 ? state.Multiview.Preview : kind==1 ? state.Multiview.Sources : state.Multiview.Layouts;
    }

    private void PublishMultiview(CanonicalState state)
    {
      // Needs Online, authentication and the Multiview capability; otherwise every list is sent
      // empty.
      bool ready=state.Connection==ConnectionPhase.Online && state.Authenticated &&
        state.Capabilities.Supports("Multiview");
      for(int kind=1;kind<=3;kind++)
      {
        JsonValue rows=ready ? ListRows(state,kind) : JsonValue.Array();
        // Ten rows per page and at least one page: 25 rows give 3 pages and 0 rows give 1.
        int pages=Math.Max(1,(rows.ArrayValue.Count+9)/10);
        // Each page is clamped before its rows are sent, so the rows always come from a page that
        // exists.
        _listPages[kind-1]=Word(Math.Min(_listPages[kind-1],pages));
        if(ListPageCallback!=null)
          ListPageCallback((ushort)kind,_listPages[kind-1],Word(pages),Word(rows.ArrayValue.Count));
        if(ListRowCallback!=null) for(int slot=1;slot<=10;slot++)
        {
          int index=(_listPages[kind-1]-1)*10+slot-1;
          JsonValue row=index<rows.ArrayValue.Count ? rows.ArrayValue[index] : JsonValue.Null();
          // Layouts use layout_id and the other kinds use id. Previews use stream_name and the
          // other kinds use name. The secondary text is group / type for sources, resolution for
          // previews and layout_count for layouts.
          string id=row.Get(kind==3 ? "layout_id" : "id").AsString("");
          string primary=row.Get(kind==2 ? "stream_name" : "name").AsString("");
          string secondary=kind==1 ? row.Get("group_name").AsString("")+" / "+row.Get("type").AsString("") :
            kind==2 ? row.Get("resolution").AsString("") : row.Get("layout_count").AsString("");
          ListRowCallback((ushort)kind,(ushort)slot,Safe(id),Safe(primary),Safe(secondary),
            Flag(row.Kind!=JsonKind.Null),Word(row.Get("status").AsInt(0)));
        }
      }

      // The canvas is looked up by the stored output id, and the position by matching its id text.
      JsonValue canvas=ready ? state.Multiview.Canvases.Get(_canvasOutput) : JsonValue.Null();
      JsonValue position=D350Adapter.Find(canvas.Get("position"),"id",_canvasPosition.ToString());
      // selected needs an enabled position with a non-empty stream_id. The last flag also needs
      // status 2 and a resolution that is not empty and does not start with "0x0".
      bool selected=position.Get("enable").AsBoolean(false) && position.Get("stream_id").AsString("").Length>0;
      string resolution=position.Get("resolution").AsString("");
      if(CanvasCallback!=null)
        CanvasCallback(_canvasOutput,Word(canvas.Get("layout_id").AsInt(0)),_canvasPosition,
          Safe(position.Get("stream_id").AsString("")),Safe(position.Get("stream_name").AsString("")),
          Safe(resolution),Flag(selected),Flag(selected && position.Get("status").AsInt(0)==2 &&
            resolution.Length>0 && !resolution.StartsWith("0x0",StringComparison.Ordinal)));
      // Up to 16 window rows, taken from the canvas position array in order.
      if(WindowCallback!=null) for(int i=0;i<16;i++)
      {
        JsonValue row=i<canvas.Get("position").ArrayValue.Count ? canvas.Get("position").ArrayValue[i] : JsonValue.Null();
        WindowCallback((ushort)(i+1),Word(row.Get("id").AsInt(0)),Safe(row.Get("stream_id").AsString("")),
          Safe(row.Get("stream_name").AsString("")),Safe(row.Get("resolution").AsString("")),
          Word(row.Get("status").AsInt(0)));
      }
    }
    public TorsarenPresetPageCallback PresetPageCallback { get; set; }
    public TorsarenPresetSlotCallback QuickPresetCallback { get; set; }
    public TorsarenPresetSlotCallback PresetPinCallback { get; set; }
    public TorsarenPresetPendingCallback PresetPendingCallback { get; set; }
    /// <summary>
    /// Quick-preset page, one-based; PublishPresetNavigation clamps it to the page count.
    /// </summary>
    private ushort _presetPage=1;
    /// <summary>
    /// Pending recall state: the id shown as pending, whether a recall is in flight, and a counter
    /// that identifies the latest request.
    /// </summary>
    private ushort _pendingPresetId;
    private bool _presetPending;
    private int _presetRequestSequence;

    /// <summary>Selects an absolute one-based quick-preset page.</summary>
    public void SetPresetPage(ushort page)
    {
      _presetPage=page==0 ? (ushort)1 : page;
      // Both the preset navigation and the dock preset status rows depend on the page, so both are
      // republished.
      if(_bridge.Session!=null) { PublishPresetNavigation(_bridge.Session.State); PublishDock(_bridge.Session.State); }
    }
    public void PreviousPresetPage() { SetPresetPage(_presetPage>1 ? (ushort)(_presetPage-1) : (ushort)1); }
    public void NextPresetPage() { SetPresetPage(_presetPage<ushort.MaxValue ? (ushort)(_presetPage+1) : _presetPage); }
    /// <summary>Recalls the nearest lower or higher discovered preset ID,
    /// wrapping to the highest or lowest ID at the ends.</summary>
    public void PreviousPreset() { RecallAdjacentPreset(-1); }
    public void NextPreset() { RecallAdjacentPreset(1); }
    private void RecallAdjacentPreset(int direction)
    {
      CanonicalState state=_bridge.Session==null ? null : _bridge.Session.State;
      if(state==null || state.Presets.Count==0)
      {
        ReportOperationFailure((ushort)DeviceOperation.RecallPreset,
          state==null ? CanonicalError.Offline : CanonicalError.InvalidParameter,
          "Load the device preset list first.");
        return;
      }
      // Starts from the pending id while a recall is in flight, and otherwise from the preset
      // marked Current, so repeated presses step past an unconfirmed recall.
      int current=_presetPending ? _pendingPresetId : -1;
      if(!_presetPending) for(int i=0;i<state.Presets.Count;i++) if(state.Presets[i].Current) { current=state.Presets[i].Id; break; }
      PresetInfo target=null, wrapped=null;
      for(int i=0;i<state.Presets.Count;i++)
      {
        PresetInfo candidate=state.Presets[i];
        // wrapped collects the lowest id when stepping forward and the highest when stepping back.
        // This is the fallback at either end, and it is also used when no preset is current.
        if(wrapped==null || (direction>0 ? candidate.Id < wrapped.Id : candidate.Id > wrapped.Id)) wrapped=candidate;
        if(current<0) continue;
        // Picks the nearest id in the given direction. With ids 2, 5 and 9, current 5 forward
        // gives 9, while current 9 forward finds nothing and wraps to 2.
        if((direction>0 ? candidate.Id>current : candidate.Id<current) &&
           (target==null || (direction>0 ? candidate.Id<target.Id : candidate.Id>target.Id)))
          target=candidate;
      }
      RecallPreset(Word((target ?? wrapped).Id));
    }
    private int BeginPresetRequest(JsonValue arguments)
    {
      // Each recall raises the sequence and publishes the requested id as pending. The returned
      // sequence is what the completion passes back, and a missing id becomes 0.
      _presetRequestSequence++;
      _pendingPresetId=Word(arguments.Get("id").AsInt(0));
      _presetPending=true;
      PublishPresetPending();
      return _presetRequestSequence;
    }
    private void CompletePresetRequest(int sequence)
    {
      // A completion for an older request is ignored. If recalls of 4 and then 5 are queued, only
      // 5's completion clears the pending state.
      if(sequence!=_presetRequestSequence)
        return;
      _presetPending=false;
      _pendingPresetId=0;
      PublishPresetPending();
    }
    private void PublishPresetPending()
    {
      TorsarenPresetPendingCallback callback=PresetPendingCallback;
      if(callback!=null) callback(_pendingPresetId,Flag(_presetPending));
    }
    /// <summary>Recalls a positional preset. Quick slots 1-10 are offset by the
    /// current page; pin slots 1-100 address the preset range directly.</summary>
    public void RecallQuickPreset(ushort slot) { RecallPresetPosition(slot,true); }
    public void RecallPresetPin(ushort slot) { RecallPresetPosition(slot,false); }
    private void RecallPresetPosition(ushort slot,bool quick)
    {
      if(_bridge.Session==null)
      {
        ReportOperationFailure((ushort)DeviceOperation.RecallPreset,CanonicalError.Offline,"Attach a session first.");
        return;
      }
      CanonicalState state=_bridge.Session.State;
      int maximumOffset=quick ? 10 : 100;
      // Turns a slot into a device preset id counted from PresetMinimum. With minimum 1, quick
      // page 3, slot 4 gives 1+20+4-1 = 24, and pin slot 4 gives 4.
      int id=state.Capabilities.PresetMinimum + (quick ? (_presetPage-1)*10 : 0) + slot - 1;
      // The slot must be 1-10 for quick or 1-100 for pins, and the id must be within PresetMaximum
      // and present in the discovered list.
      if(slot==0 || slot>maximumOffset || id>state.Capabilities.PresetMaximum || FindPreset(state,id)==null)
      {
        ReportOperationFailure((ushort)DeviceOperation.RecallPreset,CanonicalError.InvalidParameter,
          "This preset slot is empty or outside the device range.");
        return;
      }
      RecallPreset((ushort)id);
    }
    private void PublishPresetNavigation(CanonicalState state)
    {
      // Idle or AuthFailed drops any pending recall before it is republished.
      if(state.Connection==ConnectionPhase.Idle || state.Connection==ConnectionPhase.AuthFailed)
      {
        _presetPending=false;
        _pendingPresetId=0;
      }
      PublishPresetPending();
      int minimum=state.Capabilities.PresetMinimum;
      int maximum=state.Capabilities.PresetMaximum;
      // The page range spans the device's preset id range, not only the discovered presets.
      // Minimum 1 and maximum 255 give 255 ids and (255+9)/10 = 26 pages. Without the Preset
      // capability, or with maximum below minimum, the range is 0 and there is one page.
      int range=state.Capabilities.Supports("Preset") && maximum>=minimum ? maximum-minimum+1 : 0;
      // Dock devices show presets only while Online; other devices show them in any connection
      // state.
      bool present=!state.Capabilities.Supports("SingleWindowDock") ||
        state.Connection==ConnectionPhase.Online;
      int pages=Math.Max(1,(range+9)/10);
      if(_presetPage>pages) _presetPage=(ushort)pages;
      PresetInfo active=null;
      for(int i=0;present && i<state.Presets.Count;i++) if(state.Presets[i].Current) { active=state.Presets[i]; break; }

      TorsarenPresetPageCallback page=PresetPageCallback;
      if(page!=null) page(_presetPage,(ushort)pages,
        present ? Word(state.Presets.Count) : (ushort)0,
        active==null ? (ushort)0 : Word(active.Id),Flag(active!=null),
        active==null ? string.Empty : Safe(active.Name));

      TorsarenPresetSlotCallback quick=QuickPresetCallback;
      if(quick!=null) for(int slot=1;slot<=10;slot++)
        PublishSlot(quick,state,slot,minimum+(_presetPage-1)*10+slot-1,range>0 && present,maximum);
      TorsarenPresetSlotCallback pinned=PresetPinCallback;
      if(pinned!=null) for(int slot=1;slot<=100;slot++)
        PublishSlot(pinned,state,slot,minimum+slot-1,range>0 && present,maximum);
    }
    private static void PublishSlot(TorsarenPresetSlotCallback callback,CanonicalState state,
      int slot,int id,bool hasRange,int maximum)
    {
      // With no range, or an id above the maximum, the slot is sent as id 0 with a blank name. An
      // id in range that was not discovered keeps its id, with the exists flag 0.
      bool valid=hasRange && id>=0 && id<=maximum;
      PresetInfo preset=valid ? FindPreset(state,id) : null;
      callback((ushort)slot,valid ? Word(id) : (ushort)0,preset==null ? string.Empty : Safe(preset.Name),
        Flag(preset!=null),Flag(preset!=null && preset.Current));
    }
    private static PresetInfo FindPreset(CanonicalState state,int id)
    {
      for(int i=0;i<state.Presets.Count;i++) if(state.Presets[i].Id==id) return state.Presets[i];
      return null;
    }
    public string GetMetric(string section,string field)
    {
      if(_bridge.Session==null)
        return string.Empty;
      // Any field the projection returns is cut to 255 characters; with no session the result is
      // empty.
      return Safe(QsysProjection.ReadField(_bridge.Session.State,section,field));
    }
    public string GetSection(string section)
    {
      if(_bridge.Session==null)
        return "{}";
      // Returns a Qsys section as redacted JSON capped at 8192 characters, or "{}" when no session
      // is attached.
      return SafeLong(JsonRedactor.Redact(_bridge.Session.State.Qsys.Get(section)).ToString());
    }
    public string PresetIdAt(ushort index)
    {
      // The index is one-based into the discovered preset list; 0 or past the end gives empty
      // text.
      if(_bridge.Session==null || index==0 || index>_bridge.Session.State.Presets.Count) return string.Empty;
      return _bridge.Session.State.Presets[index-1].Id.ToString(CultureInfo.InvariantCulture);
    }
    public string PresetNameAt(ushort index)
    {
      if(_bridge.Session==null || index==0 || index>_bridge.Session.State.Presets.Count) return string.Empty;
      return Safe(_bridge.Session.State.Presets[index-1].Name);
    }
    public void SetEncodingMode(string mode) { Execute((ushort)DeviceOperation.SetEncodingMode,JsonValue.Object().Set("mode",JsonValue.From(mode)).ToString()); }
    public void SetDeviceName(string name) { Execute((ushort)DeviceOperation.SetDeviceName,JsonValue.Object().Set("name",JsonValue.From(name)).ToString()); }
    public void SelectVideoInput(string source) { Execute((ushort)DeviceOperation.SetVideoInput,JsonValue.Object().Set("source",JsonValue.From(source)).ToString()); }
    public void SetAudioInput(string source,ushort gainOffset)
    {
      // gainOffset is an unsigned value shifted by 40, so 0 sends -40 and 60 sends +20.
      // SetOutputGain and SetSelectedAudioEncoder use the same offset.
      Execute((ushort)DeviceOperation.SetAudioInput,JsonValue.Object().Set("source",JsonValue.From(source)).Set("gain",JsonValue.From(gainOffset-40)).ToString());
    }
    public void SetResolution(string interfaceId,string resolution)
    {
      Execute((ushort)DeviceOperation.SetOutputResolution,JsonValue.Object().Set("id",JsonValue.From(interfaceId)).Set("resolution",JsonValue.From(resolution)).ToString());
    }
    public void SetOutputGain(ushort gainOffset)
    {
      // Targets output 1, position 0, with the same offset gain.
      Execute((ushort)DeviceOperation.SetOutputGain,JsonValue.Object().Set("output_id",JsonValue.From(1)).Set("pos_id",JsonValue.From(0)).Set("gain",JsonValue.From(gainOffset-40)).ToString());
    }
    public void RefreshQsys()
    {
      if(_bridge.Session!=null)
        _bridge.Session.RefreshQsys();
    }

    public void SetNdiIdentity(ushort hx,string channel,string group,string connection)
    {
      Execute(hx!=0 ? (ushort)DeviceOperation.SetNdiHxIdentity : (ushort)DeviceOperation.SetNdiIdentity,
        JsonValue.Object().Set("channel_name",JsonValue.From(channel))
          .Set("group",JsonValue.From(group)).Set("connection",JsonValue.From(connection)).ToString());
    }

    public void SetSelectedAudioEncoder(ushort index,ushort gainOffset,string bitrate)
    {
      // Uses the id from the one-based row of the audioEncoders list. A blank bitrate leaves the
      // field out; any other text must parse as a positive finite number.
      string id=GetListField("audioEncoders",index,"id");
      JsonValue arguments=JsonValue.Object().Set("audio_id",JsonValue.From(id))
        .Set("gain",JsonValue.From(gainOffset-40));
      if(!string.IsNullOrEmpty(bitrate))
      {
        double value;
        if(!double.TryParse(bitrate,NumberStyles.Float,
            CultureInfo.InvariantCulture,out value) || double.IsNaN(value) ||
            double.IsInfinity(value) || value<=0)
        {
          ReportOperationFailure((ushort)DeviceOperation.SetAudioEncoder,
            CanonicalError.InvalidParameter,
            "Audio bitrate must be a positive number, or blank to keep current.");
          return;
        }
        arguments.Set("bitrate",JsonValue.From(value));
      }
      Execute((ushort)DeviceOperation.SetAudioEncoder,arguments.ToString());
    }

    public void SetSelectedStream(ushort index,ushort enabled)
    {
      // The stream id comes from the Qsys streams list; an empty id means the row does not exist.
      string id=GetListField("streams",index,"id");
      if(id.Length==0)
      {
        ReportOperationFailure((ushort)DeviceOperation.SetStream,CanonicalError.InvalidParameter,
          "Select an existing stream first.");
        return;
      }
      Execute((ushort)DeviceOperation.SetStream,
        JsonValue.Object().Set("stream_id",JsonValue.From(id))
          .Set("stream_enable",JsonValue.From(enabled!=0)).ToString());
    }

    public void SetSelectedResolution(string outputInterface,ushort index)
    {
      // Uses the row's id, falling back to its name when the id is empty.
      string id=GetListField("resolutionChoices",index,"id");
      if(id.Length==0)
        id=GetListField("resolutionChoices",index,"name");
      if(id.Length==0)
      {
        ReportOperationFailure((ushort)DeviceOperation.SetOutputResolution,
          CanonicalError.InvalidParameter,"Select an existing resolution first.");
        return;
      }
      SetResolution(outputInterface,id);
    }

    public void SetNdiQuality(ushort hx,string value)
    {
      // N5N6 devices take the value as quality on the identity operation. Other families take it
      // as target_bitrate on the encoder operation. Either way it must be an integer.
      bool n5=_bridge.Session!=null && _bridge.Session.State.Adapter==AdapterFamily.N5N6;
      ushort operation=n5 ? (hx!=0 ? (ushort)DeviceOperation.SetNdiHxIdentity : (ushort)DeviceOperation.SetNdiIdentity)
        : (hx!=0 ? (ushort)DeviceOperation.SetNdiHxEncoder : (ushort)DeviceOperation.SetNdiHbEncoder);
      SetScalarControl(operation,n5 ? "quality" : "target_bitrate",value,false,false);
    }

    public void SetN60VideoField(ushort hx,string field,string value)
    {
      ushort operation=hx!=0 ? (ushort)DeviceOperation.SetNdiHxEncoder : (ushort)DeviceOperation.SetNdiHbEncoder;
      // Only on N50N60. color_depth and yuv are allowed on either encoder, mode_version and
      // hx_version only when hx is nonzero. yuv is sent as text and the others as integers.
      if(!ControlFamily(AdapterFamily.N50N60,operation))
        return;
      if(field!="color_depth" && field!="yuv" &&
        (hx==0 || (field!="mode_version" && field!="hx_version")))
      {
        ReportOperationFailure(operation,CanonicalError.InvalidParameter,
          "Unsupported video setting.");
        return;
      }
      SetScalarControl(operation,field,value,field=="yuv",false);
    }

    public void SetNetField(string field,string value)
    {
      if(!ControlFamily(AdapterFamily.N50N60,(ushort)DeviceOperation.SetNetVideo))
        return;
      switch(field)
      {
        case "mode":
        case "control_rate":
        case "target_bitrate":
        case "framerate_mode":
        case "target_bitrate_custom":
        case "max_bitrate":
        case "gop_length":
        case "framerate_custom":
          // The listed Net fields are sent as integers, except control_rate, which is sent as
          // text.
          SetScalarControl((ushort)DeviceOperation.SetNetVideo,field,value,
            field=="control_rate",false);
          break;
        default:
          ReportOperationFailure((ushort)DeviceOperation.SetNetVideo,
            CanonicalError.InvalidParameter,"Unsupported Net setting.");
          break;
      }
    }

    public void SetN60OutputField(string field,string value)
    {
      if(!ControlFamily(AdapterFamily.N50N60,(ushort)DeviceOperation.SetOutputAudio))
        return;
      if(field!="output_framerate" && field!="hdmi_channels" && field!="hdcp" &&
        field!="out_colorspace" && field!="output_bitdepth_mode")
      {
        ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio,
          CanonicalError.InvalidParameter,"Unsupported N60 output setting.");
        return;
      }
      // The five allowed output fields are all sent as integers.
      SetScalarControl((ushort)DeviceOperation.SetOutputAudio,field,value,false,false);
    }

    public void SetHdmiMapping(ushort channel1,ushort channel2,ushort channel3,ushort channel4,
      ushort channel5,ushort channel6,ushort channel7,ushort channel8)
    {
      if(!ControlFamily(AdapterFamily.N50N60,(ushort)DeviceOperation.SetOutputAudio))
        return;
      ushort[] channels=new ushort[] { channel1,channel2,channel3,channel4,channel5,channel6,channel7,channel8 };
      JsonValue mapping=JsonValue.Array();
      // Pairs output channels 1-8 with the eight given source channels and sends the whole
      // mapping.
      for(int i=0;i<channels.Length;i++)
        mapping.ArrayValue.Add(JsonValue.Object().Set("output_channel",JsonValue.From(i+1))
          .Set("source_channel",JsonValue.From(channels[i])));
      Execute((ushort)DeviceOperation.SetOutputAudio,
        JsonValue.Object().Set("hdmi_channels_mapping",mapping).ToString());
    }

    public void SetLineMapping(ushort left,ushort right)
    {
      if(!ControlFamily(AdapterFamily.N50N60,(ushort)DeviceOperation.SetOutputAudio))
        return;
      // The current eight-entry line-out mapping must already be loaded. Only entries 0 and 1
      // change, and all eight are sent.
      JsonValue current=_bridge.Session.State.Qsys.Get("outputAudio").Get("line_out_channels_mapping");
      if(current.Kind!=JsonKind.Array || current.ArrayValue.Count!=8)
      {
        ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio,
          CanonicalError.InvalidParameter,
          "Refresh output audio before changing Line Out mapping.");
        return;
      }
      // Re-parsing the text gives a separate copy, so the stored Qsys state is not changed before
      // the device accepts it.
      JsonValue mapping=JsonValue.Parse(current.ToString());
      mapping.ArrayValue[0].Set("source_channel",JsonValue.From(left));
      mapping.ArrayValue[1].Set("source_channel",JsonValue.From(right));
      Execute((ushort)DeviceOperation.SetOutputAudio,
        JsonValue.Object().Set("line_out_channels_mapping",mapping).ToString());
    }

    public void SetN6AudioField(string field,string value)
    {
      if(!ControlFamily(AdapterFamily.N5N6,(ushort)DeviceOperation.SetOutputAudio))
        return;
      if(field!="enable" && field!="mute" && field!="samplerate" && field!="channels" &&
        field!="gain")
      {
        ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio,
          CanonicalError.InvalidParameter,"Unsupported N6 audio setting.");
        return;
      }
      // enable and mute are sent as booleans and the other fields as integers.
      SetScalarControl((ushort)DeviceOperation.SetOutputAudio,field,value,false,
        field=="enable" || field=="mute");
    }

    public void SetU4Audio(string outputInterface,ushort enabled)
    {
      if(!ControlFamily(AdapterFamily.U4,(ushort)DeviceOperation.SetOutputAudio))
        return;
      Execute((ushort)DeviceOperation.SetOutputAudio,
        JsonValue.Object().Set("id",JsonValue.From(outputInterface))
          .Set("audio_enable",JsonValue.From(enabled!=0)).ToString());
    }

    public void SetN6VideoEnabled(ushort enabled)
    {
      if(!ControlFamily(AdapterFamily.N5N6,(ushort)DeviceOperation.SetOutput))
        return;
      // Enables or disables the video on output 1.
      Execute((ushort)DeviceOperation.SetOutput,
        JsonValue.Object().Set("output_id",JsonValue.From(1)).Set("type",JsonValue.From("video"))
          .Set("enable",JsonValue.From(enabled!=0)).ToString());
    }

    public void SetExactOutputGain(string value)
    {
      // No family gate or range check here; the gain only has to be an integer.
      SetScalarControl((ushort)DeviceOperation.SetOutputGain,"gain",value,false,false);
    }

    /// <summary>
    /// Family gate. It reports Offline without a session and Unsupported when the session's adapter
    /// differs from the requested family.
    /// </summary>
    private bool ControlFamily(AdapterFamily family,ushort operation)
    {
      if(_bridge.Session==null)
      {
        ReportOperationFailure(operation,CanonicalError.Offline,"Attach a device session first.");
        return false;
      }
      if(_bridge.Session.State.Adapter!=family)
      {
        ReportOperationFailure(operation,CanonicalError.Unsupported,
          "This setting is not available for the selected device family.");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Turns one text value into a typed JSON scalar and sends {field: value}. Text mode needs
    /// non-empty text, and boolean mode accepts only 0, 1, true or false. Otherwise the value must
    /// parse with the invariant culture to a finite whole number: "12" and "12.0" pass, "12.5"
    /// fails.
    /// </summary>
    private void SetScalarControl(ushort operation,string field,string value,
      bool text,bool boolean)
    {
      JsonValue scalar;
      if(text)
      {
        if(string.IsNullOrEmpty(value))
        {
          ReportOperationFailure(operation,CanonicalError.InvalidParameter,
            "Choose a value before applying.");
          return;
        }
        scalar=JsonValue.From(value);
      }
      else if(boolean)
      {
        if(value!="0" && value!="1" && value!="true" && value!="false")
        {
          ReportOperationFailure(operation,CanonicalError.InvalidParameter,
            "Boolean setting must be 0 or 1.");
          return;
        }
        scalar=JsonValue.From(value=="1" || value=="true");
      }
      else
      {
        double number;
        if(!double.TryParse(value,NumberStyles.Float,
            CultureInfo.InvariantCulture,out number) || double.IsNaN(number) ||
            double.IsInfinity(number) || Math.Truncate(number)!=number)
        {
          ReportOperationFailure(operation,CanonicalError.InvalidParameter,
            "Setting must be a finite integer.");
          return;
        }
        scalar=JsonValue.From(number);
      }
      Execute(operation,JsonValue.Object().Set(field,scalar).ToString());
    }
    public TorsarenCubeRecordHandler CubeRecordCallback { get; set; }
    public TorsarenCubeChannelHandler CubeChannelCallback { get; set; }
    public TorsarenCubeSourcePageHandler CubeSourcePageCallback { get; set; }
    public TorsarenCubeSourceRowHandler CubeSourceRowCallback { get; set; }
    public TorsarenCubeStorageHandler CubeStorageCallback { get; set; }
    /// <summary>
    /// Recorder source page and the ten source rows last shown. Source selection acts on these
    /// cached rows, so a command targets what the panel displays.
    /// </summary>
    private ushort _cubePage=1;
    private readonly JsonValue[] _cubeRows=new JsonValue[10];

    public void CubeSetPage(ushort page)
    {
      // Page 0 becomes 1; PublishRecorder clamps it to the page count.
      _cubePage=page<1?(ushort)1:page;
      if(_bridge.Session!=null) PublishRecorder(_bridge.Session.State);
    }
    public void CubeStepPage(ushort next)
    {
      CubeSetPage(next!=0?(ushort)Math.Min(ushort.MaxValue,_cubePage+1):(ushort)Math.Max(1,_cubePage-1));
    }
    public void CubeSetLayout(ushort count)
    {
      Execute((ushort)DeviceOperation.ApplyLayout,JsonValue.Object().Set("count",JsonValue.From(count)).ToString());
    }
    public void CubeRefreshRecord()
    {
      // Queues two reads in order: record status, then the channel list.
      Execute((ushort)DeviceOperation.GetRecordStatus,"{}");
      Execute((ushort)DeviceOperation.GetRecordChannels,"{}");
    }
    public void CubeRecordAll(ushort start)
    {
      Execute(start!=0?(ushort)DeviceOperation.StartRecord:(ushort)DeviceOperation.StopRecord,"{}");
    }
    public void CubeRecordChannel(ushort channel,ushort start)
    {
      CubeChannelCommand(start!=0?DeviceOperation.StartRecordWindow:DeviceOperation.StopRecordWindow,channel,JsonValue.Object());
    }
    public void CubeClearChannel(ushort channel)
    { CubeChannelCommand(DeviceOperation.ClearWindow,channel,JsonValue.Object()); }
    public void CubeRenameChannel(ushort channel,string name)
    {
      CubeChannelCommand(DeviceOperation.RenameRecordChannel,channel,JsonValue.Object().Set("name",JsonValue.From(name)));
    }
    public void CubeSelectSource(ushort channel,ushort slot)
    {
      if(slot<1 || slot>10 || _cubeRows[slot-1]==null)
      { ReportOperationFailure((ushort)DeviceOperation.SelectSource,CanonicalError.InvalidParameter,"Choose a loaded source row (1-10)."); return; }
      // The cached row is re-parsed into a copy, so adding position does not change the cached
      // row.
      CubeChannelCommand(DeviceOperation.SelectSource,channel,JsonValue.Parse(_cubeRows[slot-1].ToString()));
    }
    public void CubeSelectSourceChecked(ushort channel,ushort slot,string name,string address,string group)
    {
      JsonValue row=slot>=1 && slot<=10 ? _cubeRows[slot-1] : null;
      // Sends only if the cached row still has the name, ip and disc_name the panel shows. If any
      // differs, the list has moved and the user must choose again.
      if(row==null || row.Get("name").AsString("")!=name || row.Get("ip").AsString("")!=address || row.Get("disc_name").AsString("")!=group)
      { ReportOperationFailure((ushort)DeviceOperation.SelectSource,CanonicalError.InvalidParameter,"Source row changed; refresh and choose again."); return; }
      CubeChannelCommand(DeviceOperation.SelectSource,channel,JsonValue.Parse(row.ToString()));
    }
    private void CubeChannelCommand(DeviceOperation op,ushort channel,JsonValue args)
    {
      // Channels 1-9 are sent as a zero-based position, so channel 1 is position 0.
      if(channel<1 || channel>9)
      { ReportOperationFailure((ushort)op,CanonicalError.InvalidParameter,"Choose channel 1-9."); return; }
      args.Set("position",JsonValue.From(channel-1)); Execute((ushort)op,args.ToString());
    }
    private void PublishRecorder(CanonicalState s)
    {
      // Needs Online and the RecorderChannels capability.
      bool ready=s.Connection==ConnectionPhase.Online && s.Capabilities.Supports("RecorderChannels");
      // Record status and the channel list each have their own validity flag, so one can be shown
      // while the other is still unknown.
      RecorderState r=s.Recorder; bool status=ready && r.StatusValid, channels=ready && r.ChannelsValid;
      if(CubeRecordCallback!=null)
        CubeRecordCallback(Flag(status),Flag(status && s.Record.Recording),Flag(status && r.Saving),Flag(channels),
          channels ? Word(r.ChannelCount) : (ushort)0,ready && r.Mode>=0 ? Word(r.Mode) : ushort.MaxValue);
      for(int i=0;CubeChannelCallback!=null && i<9;i++)
      {
        // Nine channel rows, each blank when channel data is not valid.
        JsonValue row=channels ? CubeR1Adapter.Channel(r.Channels,i) : JsonValue.Null();
        CubeChannelCallback((ushort)(i+1),Flag(row.Kind!=JsonKind.Null),Flag(CubeR1Adapter.Bit(row.Get("isRecording"))),
          Safe(row.Get("name").AsString("")),Safe(row.Get("stream_id").AsString("")),Safe(row.Get("ip").AsString("")),
          Safe(row.Get("recordingDuration").AsString("")));
      }
      int sourceCount=ready ? r.Sources.ArrayValue.Count : 0;
      int pages=Math.Max(1,(sourceCount+9)/10);
      // Clamps the page into 1 to the page count, with ten sources per page.
      _cubePage=(ushort)Math.Min(_cubePage,pages);
      if(CubeSourcePageCallback!=null)
        CubeSourcePageCallback(_cubePage,Word(pages),Word(sourceCount));
      for(int i=0;i<10;i++)
      {
        int offset=(_cubePage-1)*10+i;
        JsonValue row=offset<sourceCount ? r.Sources.ArrayValue[offset] : null;
        // Caches each visible row, or null, for later source selection.
        _cubeRows[i]=row;
        if(CubeSourceRowCallback!=null)
          CubeSourceRowCallback((ushort)(i+1),Flag(row!=null),row==null ? "" : Safe(row.Get("name").AsString("")),
            row==null ? "" : Safe(row.Get("ip").AsString("")),row==null ? "" : Safe(row.Get("disc_name").AsString("")));
      }
      // Storage sends its validity, the disk count, the chosen disk and the full storage JSON, or
      // blanks and "{}" when unavailable.
      if(CubeStorageCallback!=null)
        CubeStorageCallback(Flag(ready && r.StorageValid),ready && r.StorageValid ? Word(r.Storage.Get("disk").ArrayValue.Count) : (ushort)0,
          ready && r.StorageValid ? Safe(r.Storage.Get("choose").AsString("")) : "",
          ready && r.StorageValid ? SafeLong(r.Storage.ToString()) : "{}");
    }
    public void SetRealtimeEnabled(ushort enabled)
    {
      if (_bridge.Session!=null) _bridge.Session.SetRealtimeEnabled(enabled);
    }
    /// <summary>
    /// Resolves a feedback name, case-insensitively, to text. Realtime keys come straight from the
    /// session. Measurements are blanked when SuppressBusinessMeasurement says so, and input video
    /// details when there is no signal. Fresh realtime data is tried next; after that, net, hb/hx
    /// and decode keys go to their helpers, and the rest to the switch below. Unknown keys give
    /// empty text.
    /// </summary>
    public string GetFeedback(string name)
    {
      if (_bridge.Session==null || string.IsNullOrEmpty(name)) return string.Empty;
      CanonicalState state=_bridge.Session.State;
      // A null Qsys is replaced by an empty object before the lookups below.
      JsonValue q=state.Qsys ?? JsonValue.Object(),capture=q.Get("capture"),
        audio=q.Get("inputAudio"),device=q.Get("deviceRuntime");
      string key=name.ToLowerInvariant(),value=string.Empty;
      if (key=="realtimefresh")
        return _bridge.Session.RealtimeFresh ? "1" : "0";
      if (key=="realtimestatus") return Safe(_bridge.Session.RealtimeStatus);
      if (SuppressBusinessMeasurement(q,key)) return string.Empty;
      // These input fields are blanked without a signal even when realtime data holds them.
      if ((key=="inputresolution" || key=="inputcolorformat" || key=="inputcolordepth") &&
          BooleanText(FirstNode(capture,new string[] { "video_signal","signal","input_signal" }))=="0")
        return string.Empty;
      // Realtime data is used only while RealtimeFresh is true. Otherwise Null is passed, and
      // RealtimeFeedback turns that into empty text.
      string live=RealtimeFeedback(_bridge.Session.RealtimeFresh ? q.Get("codecRuntime") :
        JsonValue.Null(),key);
      if (live.Length>0) return Safe(live);
      // Prefixes are split off: "hbcodec" calls BusinessFeedback with "hb" and "codec", and
      // "decodename" calls DecoderFeedback with "name".
      if (key.StartsWith("net",StringComparison.Ordinal))
        value=NetFeedback(q,key.Substring(3));
      else if (key.StartsWith("hb",StringComparison.Ordinal) || key.StartsWith("hx",StringComparison.Ordinal))
        value=BusinessFeedback(state,key.Substring(0,2),key.Substring(2));
      else if (key.StartsWith("decode",StringComparison.Ordinal))
        value=DecoderFeedback(q.Get("decoder"),key.Substring(6));
      else switch (key)
      {
        case "encodingmode": value=FirstTelemetry(q.Get("encodingMode"),"encode_mode","select"); break;
        case "inputsignal": value=BooleanText(FirstNode(capture,new string[] { "video_signal","signal","input_signal" })); break;
        case "inputresolution": value=SuppressWithoutSignal(capture,Resolution(capture,true)); break;
        case "inputframerate": value=SuppressWithoutSignal(capture,FirstTelemetry(capture,new string[] { "real_fr","src_frame_rate","frame_rate","framerate" })); break;
        case "inputsource": value=FirstTelemetry(capture,new string[] { "source","video_source" }); break;
        case "inputcolorformat": value=SuppressWithoutSignal(capture,FirstTelemetry(capture,new string[] { "color_format","color_sampling" })); break;
        case "inputcolordepth": value=SuppressWithoutSignal(capture,FirstTelemetry(capture,new string[] { "color_depth" })); break;
        case "inputcolorspace": value=SuppressWithoutSignal(capture,FirstTelemetry(capture,new string[] { "color_space" })); break;
        case "inputaspectratio": value=SuppressWithoutSignal(capture,FirstTelemetry(capture,new string[] { "aspect_ratio" })); break;
        case "inputscan": value=SuppressWithoutSignal(capture,FlagLabel(capture.Get("interlaced"),"Interlaced","Progressive")); break;
        case "inputhdr": value=SuppressWithoutSignal(capture,FlagLabel(capture.Get("hdr_status"),"HDR","SDR")); break;
        case "inputaudiosource": value=FirstTelemetry(audio,new string[] { "source","signal" }); break;
        case "inputaudiosamplerate":
          value=FirstTelemetry(audio,new string[] { "samplerate","audio_sampling" });
          if (value.Length==0) value=FirstTelemetry(capture,new string[] { "audio_sampling","sample_rate" });
          break;
        case "inputaudiochannels":
          value=FirstTelemetry(audio,new string[] { "channels","audio_channels" });
          if (value.Length==0) value=FirstTelemetry(capture,new string[] { "audio_channels" });
          break;
        case "inputaudiogain": value=FirstTelemetry(audio,new string[] { "volume","gain" }); break;
        // Each metric tries its field paths in order and returns the first scalar it finds.
        case "cpupercent": value=FirstTelemetry(device,new string[] { "cpu.percent","cpu.precent","cpu.usage","cpu_payload","cpu_usage","cpu" }); break;
        case "memorypercent":
          value=FirstTelemetry(device,new string[] { "mem.percent","mem.precent","memory.percent","memory.precent","memory.usage","memory_usage","memory_percent","mem_percent" });
          double used,total;
          // When no percent field exists, memory is derived from used over total: 512 of 2048
          // gives "25".
          if(value.Length==0 && TelemetryNumber(device.Get("mem_used"),out used) && TelemetryNumber(device.Get("mem_total"),out total) && total>0)
            value=(used/total*100.0).ToString("G15",CultureInfo.InvariantCulture);
          break;
        case "temperature": value=FirstTelemetry(device,new string[] { "cpu_temperature","cpuTemperature","cpu_temp","system_temperature","systemTemperature","temperature.value","temperature" }); break;
        case "uptimeseconds": value=FirstTelemetry(device,new string[] { "uptime.uptime","persisTime.uptime","persisTime","persis","uptime","uptime_seconds" }); break;
        case "outputgain": value=FirstTelemetry(QsysProjection.Window(q.Get("decoder")),new string[] { "output_audio_gain","gain" }); break;
      }
      return Safe(value);
    }
    /// <summary>
    /// Decides whether an hb, hx or net measurement (bitratebps, connections, audiobitratebps) or
    /// resolution should be blank. Resolution is blanked only when there is no signal. Measurements
    /// are also blanked by the mode, stream and encoder checks below.
    /// </summary>
    private static bool SuppressBusinessMeasurement(JsonValue q,string key)
    {
      string business=key.StartsWith("hb",StringComparison.Ordinal) ? "hb" :
        key.StartsWith("hx",StringComparison.Ordinal) ? "hx" :
        key.StartsWith("net",StringComparison.Ordinal) ? "net" : string.Empty;
      if(business.Length==0) return false;
      string field=key.Substring(business.Length);
      bool measurement=field=="bitratebps" || field=="connections" || field=="audiobitratebps";
      if(!measurement && field!="resolution") return false;
      // Without an input signal the measurement is suppressed.
      if(BooleanText(FirstNode(q.Get("capture"),new string[] { "video_signal","signal","input_signal" }))=="0")
        return true;
      if(!measurement) return false;

      string mode=FirstTelemetry(q.Get("encodingMode"),"encode_mode","select");
      // A blank mode suppresses nothing. For hb the mode must contain "hb" or be 0 or 2, for hx it
      // must contain "hx" or be 1 or 2, and for net it must contain "net".
      if((business=="net" && mode.Length>0 && mode.IndexOf("net",StringComparison.Ordinal)<0) ||
          (business!="net" && mode.Length>0 &&
            !(business=="hb"
              ? (mode.IndexOf("hb",StringComparison.Ordinal)>=0 || mode=="0" || mode=="2")
              : (mode.IndexOf("hx",StringComparison.Ordinal)>=0 || mode=="1" || mode=="2"))))
        return true;
      JsonValue encoder=q.Get(business=="net" ? "net" : business+"Encoder");
      // When a streams list exists, a net measurement shows only while at least one stream is
      // enabled and running, and the encoder checks below are skipped.
      if(business=="net" && q.Get("streams").Kind==JsonKind.Array)
      {
        foreach(JsonValue stream in q.Get("streams").ArrayValue)
          if(BooleanText(stream.Get("enable"))=="1" && Running(stream.Get("status")))
            return false;
        return true;
      }
      // Otherwise the measurement is blanked when the encoder reads as disabled or not started, or
      // when its status is a stop word.
      if(BooleanText(encoder.Get("enable"))=="0" || BooleanText(encoder.Get("started"))=="0")
        return true;
      string text=FirstTelemetry(encoder,"status").ToLowerInvariant();
      return text=="stopped" || text=="disabled" || text=="stop" || text=="0" || text=="false";
    }
    private static bool Running(JsonValue value)
    {
      // A value counts as running when it reads as true, or as running, start, started or
      // connected.
      string text=value.AsString(string.Empty).ToLowerInvariant();
      return BooleanText(value)=="1" || text=="running" || text=="start" || text=="started" || text=="connected";
    }

    private static string NetFeedback(JsonValue q,string field)
    {
      JsonValue encoder=q.Get("net");
      // The codec comes from an explicit codec field, or else from mode_version or mode, where "1"
      // gives H.264 and "2" gives H.265.
      if(field=="codec")
      {
        string explicitCodec=FirstTelemetry(encoder,
          "video_codec","codec","codec_name");
        if(explicitCodec.Length>0) return explicitCodec;
        string mode=FirstTelemetry(encoder,"mode_version","mode");
        return mode=="1" ? "H.264" : mode=="2" ? "H.265" : string.Empty;
      }
      if(field!="connections")
        return string.Empty;
      // Connections are summed over enabled, running streams: streams with 3 and 4 connections
      // give "7". With no usable count the result is empty.
      double sum=0; bool found=false;
      foreach(JsonValue stream in q.Get("streams").ArrayValue)
      {
        double value;
        if(BooleanText(stream.Get("enable"))=="1" && Running(stream.Get("status")) &&
           TelemetryNumber(FirstNode(stream,"connections","connection_count"),out value) && value>=0)
        { sum+=value; found=true; }
      }
      return found ? sum.ToString("G15",CultureInfo.InvariantCulture) : string.Empty;
    }
    private static string RealtimeFeedback(JsonValue live,string key)
    {
      // Stale or missing realtime data returns empty, so GetFeedback falls back to stored
      // telemetry.
      if (live.Kind!=JsonKind.Object) return string.Empty;
      string business = key.StartsWith("hb",StringComparison.Ordinal) ? "hb" : key.StartsWith("hx",StringComparison.Ordinal) ? "hx" : key.StartsWith("net",StringComparison.Ordinal) ? "net" : string.Empty;
      if (business.Length>0)
      {
        string field=key.Substring(business.Length);
        // hb, hx and net keys read video_encode.<business>; audio comes from audio_encode.pcm for
        // hb and audio_encode.aac otherwise.
        JsonValue video=live.Get("video_encode").Get(business),audio=live.Get("audio_encode").Get(business=="hb" ? "pcm" : "aac");
        switch(field)
        {
          case "bitratebps": return FirstTelemetry(video,"bitrate_bps");
          case "connections": return FirstTelemetry(video,"connection_num","connections","connection_count");
          case "codec": return FirstTelemetry(video,"encode_type","codec","video_codec");
          case "resolution": return FirstTelemetry(video,"resolution");
          case "colorformat": return FirstTelemetry(video,"color_format");
          case "colordepth": return FirstTelemetry(video,"color_depth");
          case "audiobitratebps": return FirstTelemetry(audio,"bitrate_bps");
          case "audiosamplerate": return FirstTelemetry(audio,"samplerate","sample_rate");
          case "audiochannels": return FirstTelemetry(audio,"channels");
          // The audio codec follows from which audio block exists: PCM for hb, AAC for hx or net.
          case "audiocodec": return audio.Kind==JsonKind.Object ? (business=="hb" ? "PCM" : "AAC") : string.Empty;
        }
      }
      switch(key)
      {
        // Input keys read the video_source and audio_source blocks.
        case "inputsource": return FirstTelemetry(live.Get("video_source"),"source");
        case "inputresolution": return FirstTelemetry(live.Get("video_source"),"resolution");
        case "inputcolorformat": return FirstTelemetry(live.Get("video_source"),"color_format");
        case "inputcolordepth": return FirstTelemetry(live.Get("video_source"),"color_depth");
        case "inputaudiosource": return FirstTelemetry(live.Get("audio_source"),"source");
        case "inputaudiosamplerate": return FirstTelemetry(live.Get("audio_source"),"samplerate","sample_rate");
        case "inputaudiochannels": return FirstTelemetry(live.Get("audio_source"),"channels");
      }
      return string.Empty;
    }

    /// <summary>
    /// Returns how many rows are currently projected by one named canonical
    /// collection. Common wrapped telemetry collections are also recognized.
    /// </summary>
    public ushort GetListCount(string section)
    {
      // Non-array results, including no session, count as 0.
      JsonValue value=TelemetryList(section);
      return value.Kind==JsonKind.Array ? Word(value.ArrayValue.Count) : (ushort)0;
    }

    /// <summary>
    /// Returns one one-based item from a named collection. The field path may
    /// be a dot/bracket path relative to the item. An empty field returns the
    /// whole redacted item. Missing rows or fields intentionally return "".
    /// </summary>
    public string GetListField(string section,ushort index,string field)
    {
      JsonValue list=TelemetryList(section);
      // The index is one-based. Objects and arrays come back as redacted JSON of up to 8192
      // characters, and scalars as redacted text of up to 255.
      if(list.Kind!=JsonKind.Array || index==0 || index>list.ArrayValue.Count)
        return string.Empty;
      JsonValue value=TelemetryNode(list.ArrayValue[index-1],field);
      return value.Kind==JsonKind.Array || value.Kind==JsonKind.Object ?
        SafeLong(JsonRedactor.Redact(value).ToString()) : Safe(JsonRedactor.Redact(value).AsString(string.Empty));
    }
    private JsonValue TelemetryList(string section)
    {
      if(_bridge.Session==null || string.IsNullOrEmpty(section))
        return JsonValue.Null();
      // Section is a path within Qsys. If it does not lead to an array, the first array found
      // under items, list, audio_encodes, resolutions or outputs is used instead.
      JsonValue current=TelemetryNode(_bridge.Session.State.Qsys,section);
      if(current.Kind==JsonKind.Array) return current;
      foreach(string name in new string[]
      { "items","list","audio_encodes","resolutions","outputs" })
      {
        if(current.Get(name).Kind==JsonKind.Array)
          return current.Get(name);
      }
      return JsonValue.Null();
    }
    private static string BusinessFeedback(CanonicalState state,string business,string field)
    {
      JsonValue q=state.Qsys;
      // hb and hx data come from three Qsys nodes: <business>, <business>Encoder and
      // <business>Status.
      JsonValue node=q.Get(business),encoder=q.Get(business+"Encoder"),status=q.Get(business+"Status");
      if(field=="channel") return FirstTelemetry(node,"channel_name","name");
      if(field=="group") return FirstTelemetry(node,"group","device_group");
      if(field=="connection") return FirstTelemetry(node,"connection","ndi_connection");
      if(field=="targetbitrate")
      {
        string explicitValue=FirstTelemetry(encoder,"target_bitrate");
        // The target bitrate falls back to the node's quality field.
        return explicitValue.Length>0 ? explicitValue : FirstTelemetry(node,"quality");
      }
      if(field=="codec")
      {
        string value=FirstTelemetry(encoder,"video_codec","codec","codec_name");
        if(value.Length==0) value=FirstTelemetry(node,"codec");
        string mode=FirstTelemetry(encoder,"mode_version","mode");
        // Only hx infers its codec from the mode: "1" gives H.264 and "2" gives H.265.
        if(value.Length==0 && business=="hx") value=mode=="1" ? "H.264" : mode=="2" ? "H.265" : string.Empty;
        return value;
      }
      if(field=="bitratebps" || field=="connections")
      {
        string mode=FirstTelemetry(q.Get("encodingMode"),"encode_mode","select");
        // Uses the same mode rule as SuppressBusinessMeasurement; no signal also blanks the value.
        if(!(business=="hb" ? (mode.IndexOf("hb",StringComparison.Ordinal)>=0 || mode=="0" || mode=="2") : (mode.IndexOf("hx",StringComparison.Ordinal)>=0 || mode=="1" || mode=="2")) ||
           BooleanText(FirstNode(q.Get("capture"),new string[] { "video_signal","signal","input_signal" }))=="0")
          return string.Empty;
        if(field=="connections") return FirstTelemetry(status,"connections","connection_count","connection_num");
        string bitrate=FirstTelemetry(status,"bitrate_bps");
        if(bitrate.Length>0) return bitrate;
        double value;
        // A bitrate without the _bps field is multiplied by 1000, so 8000 becomes "8000000".
        return TelemetryNumber(FirstNode(status,"bitrate","real_bitrate"),out value) ?
          (value*1000.0).ToString("G15",CultureInfo.InvariantCulture) : string.Empty;
      }
      if(field.StartsWith("audio",StringComparison.Ordinal))
      {
        // Audio fields follow the node's bind_audio to an encoder entry, falling back to status
        // fields.
        string binding=FirstTelemetry(node,"bind_audio");
        JsonValue audio=FindBoundAudio(q,binding);
        if(field=="audiocodec")
        {
          string value=FirstTelemetry(audio,"codec","name");
          return value.Length>0?value:FirstTelemetry(status,"audio_format");
        }
        if(field=="audiosamplerate")
        {
          string value=FirstTelemetry(audio,"samplerate");
          return value.Length>0?value:FirstTelemetry(status,"audio_sampling","sample_rate");
        }
        if(field=="audiochannels")
        {
          string value=FirstTelemetry(audio,"channels");
          return value.Length>0?value:FirstTelemetry(status,"audio_channels");
        }
      }
      return string.Empty;
    }
    private static JsonValue FindBoundAudio(JsonValue q,string binding)
    {
      if(string.IsNullOrEmpty(binding))
        return JsonValue.Null();
      // Searches both the retained audio encoder list and the input audio telemetry.
      foreach(JsonValue collection in new JsonValue[] { q.Get("audioEncoders"),
        q.Get("inputAudio").Get("audio_encodes") })
      {
        foreach(JsonValue candidate in collection.ArrayValue)
        {
          // The binding matches an id exactly, or a codec or name ignoring case. The first match
          // across the two lists wins.
          if(binding==candidate.Get("id").AsString(null) ||
            string.Equals(binding,candidate.Get("codec").AsString(null),
              StringComparison.OrdinalIgnoreCase) ||
            string.Equals(binding,candidate.Get("name").AsString(null),
              StringComparison.OrdinalIgnoreCase))
            return candidate;
        }
      }
      return JsonValue.Null();
    }
    private static string DecoderFeedback(JsonValue data,string field)
    {
      // All decoder fields are read from the one source row chosen by
      // QsysProjection.DecoderSource.
      JsonValue row=QsysProjection.DecoderSource(data);
      switch(field)
      {
        case "name": return FirstTelemetry(row,"stream_name","source_name","name","channel_name");
        case "ip": return FirstTelemetry(row,"stream_ip","ip","address");
        case "protocol": return FirstTelemetry(row,"protocol","ndi_connection","type");
        case "resolution": return Resolution(row,false);
        case "framerate": return FirstTelemetry(row,"frame_rate","framerate");
        case "bitratekbps": return FirstTelemetry(row,"video_bitrate","bitrate");
        case "audiosamplerate": return FirstTelemetry(row,"audio_sampling","sample_rate");
        case "audiochannels": return FirstTelemetry(row,"audio_channels");
        case "audiocodec": return FirstTelemetry(row,"audio_codec","audio_format","audio");
        case "colorformat": return FirstTelemetry(row,"color_sampling","color_format");
        case "colordepth": return FirstTelemetry(row,"color_depth");
        case "colorspace": return FirstTelemetry(row,"color_space","color_format");
        case "aspectratio": return FirstTelemetry(row,"aspect_ratio");
        case "online":
          // An explicit online flag wins. Otherwise status 2 reads as "1" and any other status as
          // "0", and a missing status gives empty.
          if(row.Get("online").Kind!=JsonKind.Null) return BooleanText(row.Get("online"));
          if(row.Get("status").Kind==JsonKind.Null) return string.Empty;
          return row.Get("status").AsInt(-1)==2?"1":"0";
        case "warning": return FirstTelemetry(row,"warning","msg");
      }
      return string.Empty;
    }
    private static string Resolution(JsonValue data,bool input)
    {
      // Output form: a resolution string first, then xRes x yRes.
      if(!input)
      {
        string value=FirstTelemetry(data,"resolution","actual_resolution");
        if(value.Length>0) return value;
        string width=FirstTelemetry(data,"xRes"),height=FirstTelemetry(data,"yRes");
        return width.Length>0 && height.Length>0 ? width+"x"+height : string.Empty;
      }
      // Input form: width and height first, so 1920 and 1080 give "1920x1080", then a ready-made
      // resolution string.
      string inputWidth=FirstTelemetry(data,"src_xRes","width","xRes");
      string inputHeight=FirstTelemetry(data,"src_yRes","height","yRes");
      if(inputWidth.Length>0 && inputHeight.Length>0)
        return inputWidth+"x"+inputHeight;
      return FirstTelemetry(data,"input_resolution","src_resolution","resolution");
    }
    private static string SuppressWithoutSignal(JsonValue input,string value)
    {
      // Blanks the value only on an explicit no-signal reading; an unknown signal keeps it.
      return BooleanText(FirstNode(input,new string[] { "video_signal","signal","input_signal" }))=="0" ? string.Empty : value;
    }
    private static string FlagLabel(JsonValue value,string yes,string no)
    {
      string flag=BooleanText(value);
      // Gives one of the two labels for a clear flag, and empty when the flag is unknown.
      return flag=="1" ? yes : flag=="0" ? no : string.Empty;
    }
    private static string BooleanText(JsonValue value)
    {
      // Maps truthy and falsy device words to "1" or "0" ignoring case. Anything else, including
      // absent values, gives empty, which callers treat as unknown rather than false.
      string text=value.AsString(string.Empty).ToLowerInvariant();
      if(text=="true" || text=="1" || text=="locked" || text=="on") return "1";
      if(text=="false" || text=="0" || text=="none" || text=="off" || text=="unlocked") return "0";
      return string.Empty;
    }
    private static string FirstTelemetry(JsonValue node,params string[] fields)
    {
      // Returns the first field path that leads to a string, number or boolean; objects, arrays
      // and missing fields are skipped.
      foreach(string field in fields)
      {
        JsonValue value=TelemetryNode(node,field);
        if(value.Kind==JsonKind.String || value.Kind==JsonKind.Number || value.Kind==JsonKind.Boolean)
          return value.AsString(string.Empty);
      }
      return string.Empty;
    }
    private static JsonValue FirstNode(JsonValue node,params string[] fields)
    {
      // Like FirstTelemetry but returns the first non-null node of any kind, so callers can
      // inspect it further.
      foreach(string field in fields)
      {
        JsonValue value=TelemetryNode(node,field);
        if(value.Kind!=JsonKind.Null) return value;
      }
      return JsonValue.Null();
    }
    private static JsonValue TelemetryNode(JsonValue node,string path)
    {
      if(node==null) return JsonValue.Null();
      if(string.IsNullOrEmpty(path)) return node;
      // Brackets become dots: "cpu.percent" reads cpu then percent, and "list[2].id" reads list,
      // index 2, then id. Numeric parts index arrays, and an out-of-range index gives Null. Empty
      // parts are skipped, and an empty path returns the node itself.
      foreach(string part in path.Replace("[",".").Replace("]","").Split('.'))
      {
        if(part.Length==0) continue;
        int index;
        if(node.Kind==JsonKind.Array && int.TryParse(part,out index))
          node=index>=0 && index<node.ArrayValue.Count ? node.ArrayValue[index] : JsonValue.Null();
        else node=node.Get(part);
      }
      return node;
    }
    private static bool TelemetryNumber(JsonValue value,out double number)
    {
      // Parses the scalar's text with the invariant culture; NaN and infinities count as failures.
      return double.TryParse(value.AsString(string.Empty),NumberStyles.Float,
        CultureInfo.InvariantCulture,out number) &&
        !double.IsNaN(number) && !double.IsInfinity(number);
    }
  }
}
