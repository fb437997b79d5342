// Stand-in for NANDcommand's setlevel console command, which the plug-in finds by name when that mod is loaded.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NANDCommand.Commands
{
    public class SetLevelCommand
    {
        /// <summary>The arguments of each run the command itself handled.</summary>
        public static readonly List<List<string>> Runs = new List<List<string>>();

        public string Usage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return "<region> <level>"; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRun(List<string> args)
        {
            Runs.Add(args);
        }
    }
}
