/*
 * What a security system offers and reads: which flags and operations it has, its arming mode and
 * alarm flags, and the callback through which the host arms it; and whether it has areas.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECSecuritySystemCapabilities
    {
        public SOLNOTECSecuritySystem securitySystem = new SOLNOTECSecuritySystem();
        public SOLNOTECSecuritySystemAreaContainer securitySystemAreaContainer = new SOLNOTECSecuritySystemAreaContainer();
    }

    public class SOLNOTECSecuritySystem
    {
        public bool hasEmulatedFunctionButtons, hasEmulatedIndicatorLights, hasTriggerFunctionButton;
        public bool hasCustomArmingMode, hasSetCustomArmingMode;
        public bool hasIsEntryDelayActive, hasIsExitDelayActive, hasIsMedicalAlarmActive;
        public bool hasIsPowerFailure, hasIsReady, hasIsTelcoFailure;
        public bool hasIsBurglarAlarmActive, hasIsFireAlarmActive, hasIsTamperAlarmActive, hasIsAlarmActive;
        public List<SOLNOTECSecuritySystemArmingOperation> supportedArmingOperations = new List<SOLNOTECSecuritySystemArmingOperation>();
        public List<string> customArmingOperations = new List<string>();
        public SOLNOTECSecuritySystemArmingMode armingMode;
        public bool isBurglarAlarmActive, isFireAlarmActive, isTamperAlarmActive, isAlarmActive;
        /// <summary>The host arms through this: the operation, and a custom mode name.</summary>
        public Action<SOLNOTECSecuritySystemArmingOperation, string> onSetArmingMode;
    }

    public class SOLNOTECSecuritySystemAreaContainer
    {
        public bool hasAreas, hasSetArmingMode, hasSetCustomArmingMode;
    }
}
