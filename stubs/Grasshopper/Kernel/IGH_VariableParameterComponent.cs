// Stand-in for Grasshopper's IGH_VariableParameterComponent and GH_ParameterSide, written from StreetDataInsight's
// callers: a component whose inputs or outputs can be added and removed.
namespace Grasshopper.Kernel
{
    public enum GH_ParameterSide { Input, Output }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }
}
