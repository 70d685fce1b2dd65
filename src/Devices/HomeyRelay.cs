/*
 * Exposes one boolean on/off capability of a hub device as a relay, and serves as the base for
 * HomeySensor. The constructor derives the ID, valve flag, category and read-only status from the
 * state and capability, then calls the virtual update, which subclasses extend. update reads the
 * capability through the overridable onState and maps it to isOn and to an opened or closed move
 * state. setClose and setOpen write true or false back through the owning hub unless the relay is
 * read-only.
 */
using System;
using SOLNOTEC.BaseClass;
using static SOLNOTEC.Devices.HomeyState;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Controlled implementation of Homey relay with attribute onOff.
    /// </summary>
    public class HomeyRelay : SOLNOTECRelayDevice, IHomeyDevice
    {
        private SOLNOTECHomey homey;
        private HomeyState homeyState;

        private SOLNOTECSwitchCat category;
        private bool valve;

        private string capabilityKey;

        public HomeyRelay(SOLNOTECHomey owner, HomeyState state, string capability)
        {
            setOwner(owner);
            setState(state);
            // Capability must be set before update runs, because onState reads it.
            Capability = capability;
            hasTransition = false;
            HomeyDevice.establish(this, owner, state); // onConsole, onException, init: ID, Room, Owner etc.
                                                       // There may be functions: blind open/close, light on/off, share of the same device.
            int i = capability.IndexOf('.');
            // Only a dotted sub-capability changes the ID. The part after the first dot is
            // appended, so relays for different sub-capabilities of one device get distinct IDs. A
            // leading dot does not count, since i must be greater than 0.
            if (i > 0)
            {
                ID = state.Id + opDeviceColon + capability.Substring(i + 1);
                Name = HomeyDevice.nameOf(this, state);
            }
            // The tap and valve classes, and also the generic other class, are all treated as
            // valves.
            setValve(state.isClass(opHomeyClsTap, opHomeyClsValve, opHomeyClsOther));
            setCategory(state.isClass(opHomeyClsSensorContact) ? SOLNOTECSwitchCat.sensor : SOLNOTECSwitchCat.null_);
            // The relay is writable unless the state marks this capability as not setable.
            isReadOnly = !state.isSetable(capability);
            // When this object is a subclass, this virtual call runs the subclass override before
            // the subclass constructor body has run.
            update();
            isInitialized = true;
        }

        public string DeviceId { get { return State.Id; } }

        public SOLNOTECHomey Owner => homey;
        private void setOwner(SOLNOTECHomey b)
        {
            homey = b;
        }

        public HomeyState State => homeyState;
        private void setState(HomeyState b)
        {
            homeyState = b;
        }

        public SOLNOTECBaseDevice Device => this;

        /// <summary>
        /// The category of a switching device, i.e. a Switch, a sensor (within widget sensors) or something that closeable yet has no switch icon. 
        /// </summary>
        public SOLNOTECSwitchCat Category => category;
        private void setCategory(SOLNOTECSwitchCat b)
        {
            category = b;
        }

        /// <summary>
        /// Convenience: A valve looks different.
        /// </summary>
        public bool isValve => valve;
        private void setValve(bool b)
        {
            valve = b;
        }

        /// <summary>
        /// The onOff capability that is being controlled in this instance.
        /// </summary>
        public string Capability
        {
            get =>capabilityKey;
            protected set
            {
                capabilityKey = value;
            }
        }

        public override string ToString()
        {
            return
                $"relay {GetType().Name} {ID} {Name} capability={Capability} on={isOn} available={isAvailable}";
        }

        /// <summary>
        /// Updates state.
        /// </summary>
        public virtual void update()
        {
            onConsole?.Invoke(GetType().Name + opRelayUpdate + ID);
            try
            {
                HomeyDevice.available(this, Owner, State);

                bool? b = onState();
                // A missing or unparseable value returns early and keeps the previous isOn and
                // move state; availability has already been refreshed by then.
                if (b == null) return;
                isOn = b.Value;
                state = isOn ? SOLNOTECMoveState.opened : SOLNOTECMoveState.closed; // see SOLNOTECMoveState!
            }
            catch (Exception e)
            {
                onException?.Invoke(GetType().Name + opRelayUpdate + ID, e);
            }
        }

        protected virtual bool? onState()
        {
            // A null capability gives null, which update treats as no change.
            return Capability != null ? State.getBool(Capability) : null;
        }


        /// <summary>
        /// Push a boolean setting.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke($"{GetType().Name}.setClose(<>) {ID} isReadOnly={isReadOnly}");
            if (!isReadOnly)
            {
                // Close writes true to the capability and open writes false. Both calls are
                // silently dropped when the relay is read-only.
                Owner.set(this, Capability, true);
            }
        }

        /// <summary>
        /// Push a boolean setting.
        /// </summary>
        public override void setOpen()
        {
            onConsole?.Invoke($"{GetType().Name}.setOpen(<>) {ID} isReadOnly={isReadOnly}");
            if (!isReadOnly)
            {
                Owner.set(this, Capability, false);
            }
        }
    }
} // namespace SOLNOTEC.Devices
