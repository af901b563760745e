// Stand-in for the ViGEm bus driver client: the virtual pads. Setters change the pending report;
// SubmitReport (or every setter, with AutoSubmitReport) hands a copy of it to the bus as LastReport.
using System;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets
{
    public abstract class ViGEmTarget
    {
        private readonly object _gate = new object();

        /// <summary>
        /// Starts false in this stub, unlike the ViGEm client, where it defaults to true; here
        /// setters only change the pending report until SubmitReport is called or the flag is set.
        /// </summary>
        public bool AutoSubmitReport { get; set; }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// The pad's index on the bus while connected; for an Xbox 360 pad this is its XInput user index.
        /// </summary>
        public int Index { get; private set; } = -1;

        public void Connect()
        {
            lock (_gate)
            {
                if (IsConnected) throw new InvalidOperationException("Target is already connected.");
                Index = StandInBus.Plug(this);
                IsConnected = true;
            }
        }

        public void Disconnect()
        {
            lock (_gate)
            {
                if (!IsConnected) return;
                StandInBus.Unplug(this);
                IsConnected = false;
                Index = -1;
            }
        }

        public void SubmitReport()
        {
            lock (_gate)
            {
                if (!IsConnected) throw new InvalidOperationException("Target is not connected.");
                Publish();
            }
        }

        protected void Changed()
        {
            if (AutoSubmitReport && IsConnected) SubmitReport();
        }

        protected abstract void Publish();
    }

    public sealed class DualShock4Report
    {
        public DualShock4Button Buttons;
        public DualShock4SpecialButton SpecialButtons;
        public DualShock4DPadDirection DPad = DualShock4DPadDirection.None;
        public byte LeftThumbX = 128, LeftThumbY = 128, RightThumbX = 128, RightThumbY = 128;
        public byte LeftTrigger, RightTrigger;

        internal DualShock4Report Copy() => (DualShock4Report)MemberwiseClone();
    }

    public sealed class DualShock4Controller : ViGEmTarget
    {
        private readonly DualShock4Report _pending = new DualShock4Report();

        public DualShock4Report LastReport { get; private set; }

        public void SetButtonState(DualShock4Button button, bool pressed)
        {
            _pending.Buttons = pressed ? _pending.Buttons | button : _pending.Buttons & ~button;
            Changed();
        }

        public void SetSpecialButtonState(DualShock4SpecialButton button, bool pressed)
        {
            _pending.SpecialButtons = pressed ? _pending.SpecialButtons | button : _pending.SpecialButtons & ~button;
            Changed();
        }

        public void SetDPadDirection(DualShock4DPadDirection direction)
        {
            _pending.DPad = direction;
            Changed();
        }

        public void SetAxisValue(DualShock4Axis axis, byte value)
        {
            switch (axis)
            {
                case DualShock4Axis.LeftThumbX: _pending.LeftThumbX = value; break;
                case DualShock4Axis.LeftThumbY: _pending.LeftThumbY = value; break;
                case DualShock4Axis.RightThumbX: _pending.RightThumbX = value; break;
                case DualShock4Axis.RightThumbY: _pending.RightThumbY = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(axis));
            }
            Changed();
        }

        public void SetSliderValue(DualShock4Slider slider, byte value)
        {
            if (slider == DualShock4Slider.LeftTrigger) _pending.LeftTrigger = value;
            else if (slider == DualShock4Slider.RightTrigger) _pending.RightTrigger = value;
            else throw new ArgumentOutOfRangeException(nameof(slider));
            Changed();
        }

        protected override void Publish() => LastReport = _pending.Copy();
    }

    public sealed class Xbox360Report
    {
        public Xbox360Button Buttons;
        public short LeftThumbX, LeftThumbY, RightThumbX, RightThumbY;
        public byte LeftTrigger, RightTrigger;

        internal Xbox360Report Copy() => (Xbox360Report)MemberwiseClone();
    }

    public sealed class Xbox360Controller : ViGEmTarget
    {
        private readonly Xbox360Report _pending = new Xbox360Report();

        public Xbox360Report LastReport { get; private set; }

        public void SetButtonState(Xbox360Button button, bool pressed)
        {
            _pending.Buttons = pressed ? _pending.Buttons | button : _pending.Buttons & ~button;
            Changed();
        }

        public void SetAxisValue(Xbox360Axis axis, short value)
        {
            switch (axis)
            {
                case Xbox360Axis.LeftThumbX: _pending.LeftThumbX = value; break;
                case Xbox360Axis.LeftThumbY: _pending.LeftThumbY = value; break;
                case Xbox360Axis.RightThumbX: _pending.RightThumbX = value; break;
                case Xbox360Axis.RightThumbY: _pending.RightThumbY = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(axis));
            }
            Changed();
        }

        public void SetSliderValue(Xbox360Slider slider, byte value)
        {
            if (slider == Xbox360Slider.LeftTrigger) _pending.LeftTrigger = value;
            else if (slider == Xbox360Slider.RightTrigger) _pending.RightTrigger = value;
            else throw new ArgumentOutOfRangeException(nameof(slider));
            Changed();
        }

        protected override void Publish() => LastReport = _pending.Copy();
    }
}
