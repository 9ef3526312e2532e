using System;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace AppCompleteGeneric
{
    /// <summary>
    /// One uploaded model file of an app slot (ACApplication). Its state machine follows the
    /// deployment: the upload checks the model (CheckModel, then CheckModelSuccess or
    /// CheckModelFailed), then asks the server to create (ReCreateDatabase) or evolve
    /// (EvolveModel) the slot's database; the watch loop does that work and reports
    /// ServerHasUpdatedDatabase or EvolveFailed.
    /// </summary>
    public class ACApplicationVersion : CommonSuperclass
    {
        /// <summary>
        /// The states of ACApplicationVersion.
        /// </summary>
        public static class Eco_StateMachineConsts
        {
            /// <summary>Uploaded, not yet checked.</summary>
            public static readonly IState Uploaded = new ModelState("Uploaded");
            public static readonly IState CheckingModel = new ModelState("CheckingModel");
            public static readonly IState ModelChecked = new ModelState("ModelChecked");
            public static readonly IState ModelCheckFailed = new ModelState("ModelCheckFailed");
            /// <summary>Waits for the watch loop to (re)create the slot's database.</summary>
            public static readonly IState RequestServerCreateDatabase = new ModelState("RequestServerCreateDatabase");
            /// <summary>Waits for the watch loop to evolve the slot's database.</summary>
            public static readonly IState RequestServerEvolveModel = new ModelState("RequestServerEvolveModel");
            /// <summary>The database matches this version; it can run.</summary>
            public static readonly IState DatabaseUpdated = new ModelState("DatabaseUpdated");
            public static readonly IState EvolveFailed = new ModelState("EvolveFailed");
        }

        private ACApplication _aCApplication;

        public ACApplicationVersion(IEcoServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            State = Eco_StateMachineConsts.Uploaded.Name;
        }

        /// <summary>The state (the name of one of Eco_StateMachineConsts).</summary>
        public string State { get; set; }

        /// <summary>The uploaded model file.</summary>
        public byte[] ModlrFile { get; set; }

        /// <summary>The model's id: as sent by the uploader, else its checksum (CheckModel).</summary>
        public string ModelId { get; set; }

        /// <summary>1 for the first version of the app slot, then counting up.</summary>
        public int? VersionNumber { get; set; }

        public string UploadedBy { get; set; }

        /// <summary>Outcome of the model check.</summary>
        public string CodeDressingStatus { get; set; }

        /// <summary>What the watch loop did to the database for this version.</summary>
        public string ServerDBCreateAndEvolveLog { get; set; }

        public ACApplication ACApplication
        {
            get { return _aCApplication; }
            set
            {
                if (AdminModelLinks.SetSingleEnd(ref _aCApplication, value, this, o => o.ACApplicationVersion) && value != null && !VersionNumber.HasValue)
                    VersionNumber = value.NextVersionNumber(this);
            }
        }

        /// <summary>True while the watch loop has database work to do for this version.</summary>
        public bool HasDBChangeRequest
        {
            get
            {
                return State == Eco_StateMachineConsts.RequestServerCreateDatabase.Name
                    || State == Eco_StateMachineConsts.RequestServerEvolveModel.Name;
            }
        }

        #region Triggers

        /// <summary>
        /// Checks the uploaded model: the file must read as a model. Without a model id from the
        /// uploader, ModelId becomes the checksum of the model's type system. A file that is no
        /// model fails the check and refuses the upload with the reason.
        /// </summary>
        public void CheckModel()
        {
            Fire("CheckModel", Eco_StateMachineConsts.CheckingModel, Eco_StateMachineConsts.Uploaded, Eco_StateMachineConsts.ModelCheckFailed);
            CodeDressingStatus = "Checking model";
            try
            {
                var model = Eco.ModelLayer.ModelLayerEcoSpace.FromModelFile(ModlrFile);
                if (string.IsNullOrEmpty(ModelId))
                    ModelId = model.CreateTypeSystemService().TypeSystem.CheckSum.ToString();
            }
            catch (Exception x)
            {
                CheckModelFailed();
                CodeDressingStatus = "Model check failed: " + x.Message;
                throw new InvalidOperationException(CodeDressingStatus, x);
            }
        }

        public void CheckModelSuccess()
        {
            Fire("CheckModelSuccess", Eco_StateMachineConsts.ModelChecked, Eco_StateMachineConsts.CheckingModel);
            CodeDressingStatus = "Model ok";
        }

        public void CheckModelFailed()
        {
            Fire("CheckModelFailed", Eco_StateMachineConsts.ModelCheckFailed, Eco_StateMachineConsts.CheckingModel);
            CodeDressingStatus = "Model check failed";
        }

        /// <summary>Asks the watch loop to create the database from scratch for this version.</summary>
        public void ReCreateDatabase()
        {
            Fire("ReCreateDatabase", Eco_StateMachineConsts.RequestServerCreateDatabase,
                Eco_StateMachineConsts.ModelChecked, Eco_StateMachineConsts.DatabaseUpdated, Eco_StateMachineConsts.EvolveFailed,
                Eco_StateMachineConsts.RequestServerEvolveModel);
        }

        /// <summary>Asks the watch loop to evolve the database to this version.</summary>
        public void EvolveModel()
        {
            Fire("EvolveModel", Eco_StateMachineConsts.RequestServerEvolveModel,
                Eco_StateMachineConsts.ModelChecked, Eco_StateMachineConsts.DatabaseUpdated, Eco_StateMachineConsts.EvolveFailed);
        }

        /// <summary>The watch loop reports the database created or evolved.</summary>
        public void ServerHasUpdatedDatabase()
        {
            Fire("ServerHasUpdatedDatabase", Eco_StateMachineConsts.DatabaseUpdated,
                Eco_StateMachineConsts.RequestServerCreateDatabase, Eco_StateMachineConsts.RequestServerEvolveModel);
        }

        /// <summary>The watch loop reports that creating or evolving the database failed.</summary>
        public void EvolveFailed()
        {
            Fire("EvolveFailed", Eco_StateMachineConsts.EvolveFailed,
                Eco_StateMachineConsts.RequestServerCreateDatabase, Eco_StateMachineConsts.RequestServerEvolveModel);
        }

        /// <summary>
        /// Moves to target when the version is in one of the source states; any other state
        /// refuses the trigger.
        /// </summary>
        private void Fire(string trigger, IState target, params IState[] sources)
        {
            foreach (var s in sources)
            {
                if (State == s.Name)
                {
                    State = target.Name;
                    Touch();
                    return;
                }
            }
            throw new InvalidOperationException("Trigger " + trigger + " is not allowed in state " + State + " of ACApplicationVersion " + VersionNumber);
        }

        #endregion
    }
}
