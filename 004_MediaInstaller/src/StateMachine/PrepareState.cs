/*
 * State data type for PrepareStateMachine, carrying a workflow name.
 */
using qf4net;

namespace MediaInstaller.StateMachine
{
    class PrepareState : IQHsmState
    {
        public string Workflow { get; set; }
    }
}
