// Stand-in for Grasshopper's variable-parameter interface, written from StreetDataInsight's callers: a component that
// lets the user insert and remove inputs or outputs.
namespace Grasshopper.Kernel
{
    public enum GH_ParameterSide { Input = 0, Output = 1 }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }
}
