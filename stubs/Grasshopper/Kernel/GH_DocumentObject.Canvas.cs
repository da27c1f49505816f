// Stand-in for more of Grasshopper's document objects (GH_DocumentObject, GH_ComponentParamServer), written from
// StreetDataInsight's callers: removal from a document, change notifications and variable parameters.
using System;

namespace Grasshopper.Kernel
{
    public enum GH_ParameterSide { Input, Output }

    /// <summary>A component whose parameters can change; Grasshopper asks it before adding or removing one.</summary>
    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public class GH_ObjectChangedEventArgs : EventArgs { }

    public delegate void GH_ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);

    public abstract partial class GH_DocumentObject
    {
        /// <summary>Raised when the object's display state changes.</summary>
        public event GH_ObjectChangedEventHandler ObjectChanged;

        /// <summary>Called by the document when the object is removed from it.</summary>
        public virtual void RemovedFromDocument(GH_Document document) { }
    }
}
