/*
 * Runs the command only when CanExecute allows it for the given parameter, and returns whether it
 * ran.
 */
using System;
using System.Windows.Input;

namespace CydaNex.ViewModels
{
    public static class CommandExtensions
    {
        public static bool CheckAndExecute(this ICommand command, Object commandParameter = null)
        {
            if (command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
                return true;
            }
            return false;
        }
    }
}
