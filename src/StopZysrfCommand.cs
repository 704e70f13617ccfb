/*
 * Command "zysrfoff" that ends the input-method polling loop; calling it when the loop is not
 * running only resets state and prints a message.
 */
using Rhino;
using Rhino.Commands;

namespace srf
{
    public class StopZysrfCommand : Command
    {
        public StopZysrfCommand()
        {
            Instance = this;
        }

        public static StopZysrfCommand Instance { get; private set; }

        public override string EnglishName
        {
            get { return "zysrfoff"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            AutoSwitchInputMethodCommand.Stop();
            return Result.Success;
        }
    }
}
