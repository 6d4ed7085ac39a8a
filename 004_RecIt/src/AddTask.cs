using System;
using System.IO;

using Microsoft.Win32.TaskScheduler;


namespace RecIt
{
	/// <summary>
	/// Adds or removes the task that launches TrayJobIndicator.exe at logon or on a service event.
	/// </summary>
	class AddTask:IDisposable
	{
		string taskName = "RecItSvcTrayJob";
		string taskID = "069125368";
		string exePath = AppDomain.CurrentDomain.BaseDirectory+"\\TrayJobIndicator.exe";


		/// <summary>
		/// add_delete true registers, false deletes. Null arguments keep the field defaults. If the
		/// exe is missing, nothing happens, even for a delete.
		/// </summary>
		public void CheckAddTask(bool add_delete, string taskName, string taskID, string exePath)
		{
			if(taskName!=null) this.taskName=taskName;
			if(taskID!=null) this.taskID=taskID;
			if(exePath!=null) this.exePath=exePath;
			if(!File.Exists(this.exePath)) return;

			bool add=false;
			using(TaskService ts = new TaskService())
			{
				foreach(Task task in ts.AllTasks)
				{
					// A match needs both the name and the principal Id.
					if(task.Name==this.taskName && task.Definition.Principal.Id==this.taskID)
					{						
						add=true;
						
						break;
					}
				}
			}
			// Registration is skipped when the task exists. A delete is always attempted.
			if(add && add_delete) return;

			using(TaskService ts = new TaskService())
			{
				TaskDefinition td = ts.NewTask();
				td.RegistrationInfo.Description = "RecItSvc Tray Job Indicator";
				td.Principal.Id = this.taskID;
				
				// Create event trigger that starts when the service logs event 1598 in the Application log
				td.Triggers.Add(new EventTrigger("Application", "RecItSvc", 1598));					
				// Create trigger that starts at user's logon
				td.Triggers.Add(new LogonTrigger());
													 
				// Create an action that will launch the tray job indicator whenever a trigger fires
				td.Actions.Add(new ExecAction(this.exePath, null, null));
													 
				// Register the task in the root folder
				
				td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
				// A zero limit means the task is never stopped for running too long.
				td.Settings.ExecutionTimeLimit = new TimeSpan(0,0,0);

				if(add_delete) ts.RootFolder.RegisterTaskDefinition(this.taskName, td);
				else
				{
					// Delete failures, such as an absent task, are ignored.
					try
					{
						ts.RootFolder.DeleteTask(this.taskName, true);
					}
					catch
					{
					}
				}
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			
		}

		#endregion

		~AddTask()
		{
			Dispose();
		}
	}
}
