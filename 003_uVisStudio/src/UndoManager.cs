namespace uVisStudio {
    using System;
	using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Controls;
	using VisTool;
	using System.Windows;
	using System.Windows.Input;
	using uVisStudio.VisDesigner;
	using uVisStudio.VisPropertyBox;
    
	// "Command" contains 2 methods: Execute and UnExecute
	// Use for undo/ redo. Register a command or a sequence of commands (i.e. use a stack) with the undo manager
    public class UndoManager {
		public static List<ICommand> Commands = new List<ICommand>(); // for undo operation
		
		// for redo.
		// The PoppedCommands list is cleared whenever a new command is added.
		public static List<ICommand> PoppedCommands = new List<ICommand>(); 
		
		// undo/ redo
		//------------
		public static void AddCommand(ICommand command){
			// A new edit invalidates the redo history, so redo never replays a command on top of a
			// changed state.
			PoppedCommands.Clear();
			Commands.Add(command);
		}
		public static bool Undo(){
			if (Commands.Count > 0) {
				ICommand command = Commands[Commands.Count - 1];		
				// The command moves to the redo list only if its undo succeeded; otherwise both
				// lists stay as they were.
				if(command.TryUndo()){
					PoppedCommands.Add(command);
					Commands.Remove(command);
					// Selection handles are cleared because they may point at elements the undo
					// changed.
					SelectionBox.DeleteAll();
				}
			}// endif undo possible
			// Returns true even when nothing was undone or the undo failed.
			return true;
		}
		public static void Redo(){
			if (PoppedCommands.Count > 0) {
				ICommand command = PoppedCommands[PoppedCommands.Count - 1];
				// Only a successfully re-executed command returns to the undo list.
				if(command.TryExecute()){
					Commands.Add(command);
					PoppedCommands.Remove(command);
				}
			}// endif redo possible
		}
		
		public static void Refresh(Template template){
			FormTemplate tplform = template.FormTpl;
			// form
			try{
				VisEngine.FormRefresh(tplform);
			}catch(Exception x){
				// Refresh errors are only written to the debug output, so callers never see a
				// failure.
				Debug.Print("Uvis error: " + x.Message);
			}
		}
	
	}
}
