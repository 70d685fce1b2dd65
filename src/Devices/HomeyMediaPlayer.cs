/*
 * Mirrors a hub media device into the player base class and sends transport commands back through
 * the owning hub. The constructor stores the owner and state, works out which controls exist from
 * the capabilities, then runs update once before marking the device initialized. Later update
 * calls re-read the shared HomeyState after it changes. Play and pause both write the same boolean
 * capability, while next and previous each write true to their own.
 */
using System;
using SOLNOTEC.BaseClass;
using static SOLNOTEC.Devices.HomeyState;


namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Play and Pause and Next / Previous.
    /// </summary>
    public class HomeyMediaPlayer : SOLNOTECMediaPlayerDevice, IHomeyDevice
    {
        private SOLNOTECHomey homey;
        private HomeyState homeyState;

        public HomeyMediaPlayer(SOLNOTECHomey owner, HomeyState state)
        {
            setOwner(owner);
            setState(state);
            HomeyDevice.establish(this, owner, state);
            // isSetable returns true unless the capability carries an explicit false setable flag,
            // so play and pause are offered even when that flag is missing.
            canControl = state.isSetable(opHomeyMediaCapPlay);
            hasPlay = canControl;
            hasPause = canControl;
            hasStop = false;
            // Next and previous depend only on the capability being present, not on its setable
            // flag.
            hasNext = state.has(opHomeyMediaCapNext);
            hasPrevious = state.has(opHomeyMediaCapPrevious);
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

        public override string ToString()
        {
            return
                $"media {ID} {Name} state={state} title={title} artist={show} album={album} available={isAvailable}";
        }

        public void update()
        {
            onConsole?.Invoke(opHomeyMediaUpdate + ID);
            try
            {
                HomeyDevice.available(this, Owner, State);
                // Controllable - is it playing ?
                bool playing = State.getBool(opHomeyMediaCapPlay) ?? false;

                title = State.getString(opHomeyMediaCapTitle) ?? string.Empty;
                // A non-empty title marks the current item as audio; without one the kind falls
                // back to system.
                kind = title != string.Empty ? SOLNOTECMediaKind.audio : SOLNOTECMediaKind.system;
                show = State.getString(opHomeyMediaCapArtist) ?? string.Empty;
                album = State.getString(opHomeyMediaCapAlbum) ?? string.Empty;
                // Playing when the play capability is true; otherwise paused if a title is still
                // present, and stopped if not. A missing or unparseable play value counts as not
                // playing.
                state = playing ? SOLNOTECMediaPlayerState.playing : title != string.Empty ? SOLNOTECMediaPlayerState.paused : SOLNOTECMediaPlayerState.stopped;
                lastSeen = DateTime.Now;
            }
            catch (Exception e)
            {
                // A failure keeps the fields already assigned in this pass, and lastSeen is not
                // refreshed because it is set last.
                onException?.Invoke(opHomeyMediaUpdate + ID, e);
            }
        }

        public override void setPlay()
        {
            onConsole?.Invoke(opHomeyMediaSetPlay + ID);
            if (hasPlay)
            {
                Owner.set(this, opHomeyMediaCapPlay, true);
            }
        }

        public override void setPause()
        {
            onConsole?.Invoke(opHomeyMediaSetPause + ID);
            if (hasPause)
            {
                // Pause writes false to the play capability, the same key that setPlay sets to
                // true.
                Owner.set(this, opHomeyMediaCapPlay, false);
            }
        }

        public override void setNext()
        {
            onConsole?.Invoke(opHomeyMediaSetNext + ID);
            if (hasNext)
            {
                Owner.set(this, opHomeyMediaCapNext, true);
            }
        }

        public override void setPrevious()
        {
            onConsole?.Invoke(opHomeyMediaSetPrevious + ID);
            if (hasPrevious)
            {
                Owner.set(this, opHomeyMediaCapPrevious, true);
            }
        }
    } // class HomeyMediaPlayer
} // namespace SOLNOTEC.Devices
