/*
 * Declares a command that can be executed and undone, each call returning a Boolean.
 */
using System;

namespace uVisStudio
{
    public interface ICommand
    {
        Boolean Execute();
        Boolean Undo();
    }
}
