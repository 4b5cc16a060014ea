/*
 * Declares the callback shapes through which E3RuntimeBridge hands state to SIMPL+. Each one
 * flattens one part of the canonical state into ushort and string parameters, and the file holds
 * no logic.
 */
namespace Torsaren.E3.Crestron.Runtime
{
    // Callback types of E3RuntimeBridge's properties, in the order SIMPL+ receives the values.
    public delegate void TorsarenConnectionCallback(ushort connection, ushort authenticated, string adapter, ushort error, string message);
    /// <summary>
    /// revision is a ushort while CanonicalState.Revision is a long, so a revision above 65535
    /// cannot pass through unchanged.
    /// </summary>
    public delegate void TorsarenDeviceCallback(string model, string hostname, string firmware, string hardwareVersion, string serialNumber, ushort mode, ushort revision);
    public delegate void TorsarenOperationCallback(ushort operation, ushort success, ushort error, string message);
    public delegate void TorsarenDataCallback(ushort operation, string json);
    public delegate void TorsarenPresetCallback(ushort index, ushort id, string name, ushort current);
    public delegate void TorsarenOutputCallback(ushort index, string id, string type, ushort connected, string configuredResolution, string actualResolution);
    /// <summary>
    /// Bitrate and connections are doubles in EncoderState but ushort here, so fractions and values
    /// above 65535 do not fit.
    /// </summary>
    public delegate void TorsarenEncoderCallback(ushort inputSignal, string inputSource, string sourceResolution, string frameRate, string codec, ushort bitrate, ushort ndiHighBandwidthActive, ushort ndiHxActive, ushort connections, string status);
    public delegate void TorsarenDecoderCallback(string sourceId, string sourceName, string sourceUrl, ushort online, string sourceType, string resolution, string frameRate, string codec, ushort bitrate, ushort audioSampling, ushort audioChannels, string status, string warning);
    public delegate void TorsarenTallyCallback(ushort program, ushort preview);
    public delegate void TorsarenRecordCallback(ushort recording, ushort storageReady, ushort storageFreeMegabytes, string status);
    /// <summary>
    /// SystemState holds these figures as doubles; here they become whole numbers from 0 to 65535,
    /// so a negative temperature has no direct form.
    /// </summary>
    public delegate void TorsarenSystemCallback(ushort cpuPercent, ushort memoryPercent, ushort diskPercent, ushort temperatureCelsius, ushort maintenanceEnabled);
    public delegate void TorsarenDockOutputCallback(ushort slot, string name, ushort configured, ushort connected, ushort audioEnabled, string resolution, string actualResolution, string colorSampling, string codec, ushort usbPort, string audioSampling, string audioChannels);
    /// <summary>
    /// The figures arrive as strings, which can keep the fractions and signs that a ushort would
    /// lose. authenticationDisabled parallels the AuthContext flag of the same name.
    /// </summary>
    public delegate void TorsarenDockStatusCallback(string fourKOwner, string outputGain, string uptimeSeconds, string temperature, ushort authenticationDisabled);
    public delegate void TorsarenDockResolutionCallback(ushort slot, string id, ushort enabled);
    public delegate void TorsarenDockPresetStatusCallback(ushort slot, string status);
    public delegate void E3StateHandler(ushort revision);
    public delegate void TorsarenListPageCallback(ushort kind, ushort page, ushort pages, ushort count);
    public delegate void TorsarenListRowCallback(ushort kind, ushort slot, string id, string primary, string secondary, ushort present, ushort status);
    public delegate void TorsarenCanvasCallback(string outputId, ushort layoutId, ushort positionId, string streamId, string streamName, string resolution, ushort selected, ushort live);
    public delegate void TorsarenWindowCallback(ushort index, ushort positionId, string streamId, string streamName, string resolution, ushort status);
    public delegate void TorsarenPresetPageCallback(ushort page, ushort pages, ushort count, ushort activeId, ushort activeValid, string activeName);
    public delegate void TorsarenPresetSlotCallback(ushort slot, ushort id, string name, ushort present, ushort current);
    public delegate void TorsarenPresetPendingCallback(ushort id, ushort pending);
    /// <summary>
    /// These parameters parallel RecorderState, whose Mode starts at -1 until read. A ushort cannot
    /// hold that value.
    /// </summary>
    public delegate void TorsarenCubeRecordHandler(ushort statusValid, ushort recording, ushort saving, ushort channelsValid, ushort channelCount, ushort mode);
    public delegate void TorsarenCubeChannelHandler(ushort channel, ushort present, ushort recording, string name, string streamId, string address, string duration);
    public delegate void TorsarenCubeSourcePageHandler(ushort page, ushort pages, ushort count);
    public delegate void TorsarenCubeSourceRowHandler(ushort slot, ushort present, string name, string address, string group);
    /// <summary>
    /// Storage travels as a JSON string, in line with RecorderState.Storage being held as raw JSON.
    /// </summary>
    public delegate void TorsarenCubeStorageHandler(ushort valid, ushort diskCount, string choose, string json);
}
