// Stand-in of the Moga controller SDK: a device, so its calls only record the controller's state.
namespace Moga.Windows.Phone
{
    public class ControllerManager
    {
        public enum ControllerState { Closed, Connected, Suspended }

        public ControllerState State { get; private set; }

        public void Connect() { State = ControllerState.Connected; }
        public void Close() { State = ControllerState.Closed; }
        public void Suspending() { if (State == ControllerState.Connected) State = ControllerState.Suspended; }
        public void Resuming() { if (State == ControllerState.Suspended) State = ControllerState.Connected; }
    }
}
