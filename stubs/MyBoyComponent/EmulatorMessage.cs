// Stand-in of the native emulator core (not an emulator): the messages and event handlers of its Emulator class.
namespace MyBoyComponent
{
    /// <summary>What ShowMessage reports: a game needs a sensor the phone lacks (or lacks in the trial).</summary>
    public enum EmulatorMessage
    {
        GyroscopeNotAvail,
        AccelerometerNotAvail,
        SolarSensorNotAvail,
        GyroscopeNotAvailForTrial,
        AccelerometerNotAvailForTrial
    }

    /// <summary>Keys from bit 16 up (load, save, fast forward, screenshot, menu), reported back as pressed.</summary>
    public delegate void ExtKeyPressedEventHandler(int keys);

    public delegate void ShowMessageEventHandler(EmulatorMessage message);
}
