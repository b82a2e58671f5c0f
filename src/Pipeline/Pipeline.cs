using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Pipeline
{
    public enum CommandIds
    {
        HybrisOn,
        HybrisOff,
        Novax_ClearLogFiles
    }

    public enum DataIds
    {
        SoftwareVersion,
        BuildVersion
    }

    public class CommandPipeline
    {
        private readonly Dictionary<CommandIds, List<Action>> _commands = new Dictionary<CommandIds, List<Action>>();

        public void AttachCommand(CommandIds id, Action command)
        {
            if (!_commands.ContainsKey(id))
            {
                _commands[id] = new List<Action>();
            }
            _commands[id].Add(command);
        }

        public void ExecuteCommand(CommandIds id)
        {
            List<Action> commands;
            if (_commands.TryGetValue(id, out commands))
            {
                foreach (Action command in commands.ToArray())
                {
                    command();
                }
            }
        }
    }

    public class DataPipeline
    {
        private readonly Dictionary<DataIds, Func<object, object>> _providers = new Dictionary<DataIds, Func<object, object>>();

        public void AttachDataSynchronously(DataIds id, Func<object, object> provider)
        {
            _providers[id] = provider;
        }
    }

    public class ResourcePipeline
    {
    }

    public interface IShortcutManager<TKey, TCommand>
    {
    }

    public class ShortcutManager : IShortcutManager<Key, CommandIds>
    {
    }

    public class LunaKeyboardHandler
    {
    }
}
