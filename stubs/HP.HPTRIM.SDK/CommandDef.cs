// Stand-in for HP Records Manager's .NET SDK (HP.HPTRIM.SDK): a command is enabled on the records whose
// EnabledCommands in the data file name it.
using System.Linq;

namespace HP.HPTRIM.SDK
{
    public enum CommandIds
    {
        RecCheckIn,
        RecCheckOut,
        RecDocFinal
    }

    public class CommandDef
    {
        private readonly CommandIds _commandId;

        public CommandDef(CommandIds commandId, Database database)
        {
            _commandId = commandId;
        }

        public bool IsEnabled(Record record)
        {
            return record.Data["EnabledCommands"]?.Values<string>().Contains(_commandId.ToString()) == true;
        }
    }
}
