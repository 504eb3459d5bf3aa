/*
 * Checks UndoManager's two static stacks: Commands holds the edits that are done and
 * PoppedCommands holds the undone ones. The tests use a command that edits one static number. Undo
 * moves the top command to PoppedCommands only when that command's Undo returns true, Redo moves
 * it back, and adding a new command empties PoppedCommands. Both the constructor and Dispose clear
 * the stacks, because every test shares them.
 */
using System;
using uVisStudio;
using Xunit;

namespace uVisStudio.Tests
{
    [Collection("Engine")]
    public class UndoTests : IDisposable
    {
        /// <summary>
        /// An edit of one number: Execute sets the new value, Undo restores the old one.
        /// </summary>
        class SetValue : ICommand
        {
            public static int Value;
            public bool UndoResult = true;
            public bool UndoThrows;
            readonly int oldValue, newValue;
            /// <summary>
            /// The old value is read at construction, so each command must be built just before it
            /// runs, as Do does.
            /// </summary>
            public SetValue(int newValue) { oldValue = Value; this.newValue = newValue; }
            public bool Execute() { Value = newValue; return true; }
            public bool Undo()
            {
                if (UndoThrows) throw new InvalidOperationException("undo failed");
                if (UndoResult) Value = oldValue;
                return UndoResult;
            }
        }

        public UndoTests()
        {
            // xUnit builds a new instance for each test, so clearing here also removes whatever
            // another test class left behind.
            Dispose();
            SetValue.Value = 0;
        }

        public void Dispose()
        {
            UndoManager.Commands.Clear();
            UndoManager.PoppedCommands.Clear();
        }

        static SetValue Do(int value)
        {
            SetValue command = new SetValue(value);
            Assert.True(command.TryExecute());
            UndoManager.AddCommand(command);
            return command;
        }

        [Fact]
        public void UndoAndRedoReplayTheEditsInOrder()
        {
            Do(1);
            Do(2);
            UndoManager.Undo();
            Assert.Equal(1, SetValue.Value);
            UndoManager.Undo();
            Assert.Equal(0, SetValue.Value);
            UndoManager.Redo();
            Assert.Equal(1, SetValue.Value);
            UndoManager.Redo();
            Assert.Equal(2, SetValue.Value);
            Assert.Equal(2, UndoManager.Commands.Count);
            Assert.Empty(UndoManager.PoppedCommands);
        }

        [Fact]
        public void NewEditDropsTheRedoHistory()
        {
            Do(1);
            UndoManager.Undo();
            // Adding this command drops the undone edit, so the following Redo has nothing to
            // replay and the value stays 5.
            Do(5);
            UndoManager.Redo();
            Assert.Equal(5, SetValue.Value);
            Assert.Single(UndoManager.Commands);
        }

        [Fact]
        public void FailedUndoKeepsTheCommandAndThrowingUndoClearsTheHistory()
        {
            SetValue first = Do(1);
            SetValue refusing = Do(2);
            refusing.UndoResult = false;
            // Undo returns false here, so the value stays 2 and the command stays in Commands.
            UndoManager.Undo();
            Assert.Equal(2, SetValue.Value);
            Assert.Equal(2, UndoManager.Commands.Count);
            Assert.Empty(UndoManager.PoppedCommands);

            // After an exception the history may no longer match the forms: the earlier edits go.
            refusing.UndoThrows = true;
            // The exception does not reach the test, and the whole history is dropped, including
            // the earlier edit held in first.
            UndoManager.Undo();
            Assert.Empty(UndoManager.Commands);
            Assert.DoesNotContain(first, UndoManager.PoppedCommands);
        }
    }
}
