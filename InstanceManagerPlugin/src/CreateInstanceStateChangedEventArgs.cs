/*
 * Carries one step of instance creation to event handlers: the stage being left, the stage being
 * entered and the instance being built, all fixed once constructed.
 */
using System;

namespace InstanceManagerPlugin
{
    public class CreateInstanceStateChangedEventArgs : EventArgs
    {
        public CreateInstanceStateChangedEventArgs(CreateInstanceStage PrevStage, CreateInstanceStage NextStage, AMPInstanceBase CreatedInstance)
        {
            this.PrevStage = PrevStage;
            this.NextStage = NextStage;
            this.CreatedInstance = CreatedInstance;
        }

        public CreateInstanceStage PrevStage { get; private set; }
        public CreateInstanceStage NextStage { get; private set; }
        public AMPInstanceBase CreatedInstance { get; private set; }
    }
}
