/*
 * Base for schedule export runs: the constructor checks the request parameters and copies them
 * into protected properties that subclasses read when they implement Execute. It sets schedule id,
 * output id, force flag, progress bar texts and the list of projector ids. Subclasses report
 * progress through OutputComplete and TaskComplete, which raise the public delegate fields a
 * caller attaches.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using SignageWin.Exceptions;
using SignageWin.Persistences;
using SignageWin.Persistences.Entities;
using SignageWin.Repositories;
namespace SignageWin.BrowserInterface
{
	/// <summary>
	/// Signatures for the two callbacks a caller attaches to an output run.
	/// </summary>
	internal delegate void OutputCompleteEventHandler(object sender, EventArgs e);
	internal delegate void TaskCompleteEventHandler(object sender, EventArgs e);
	
	/// <summary>
	/// スケジュール表出力
	/// </summary>
	internal abstract class AbstractOutput
	{
		/// <summary>
		/// Public delegate fields, not events. OutputComplete and TaskComplete call them without a
		/// null check, so a handler must be attached before either helper runs.
		/// </summary>
		public OutputCompleteEventHandler OnOutputComplete;
		public TaskCompleteEventHandler OnTaskComplete;
		protected RegContentFactory Factory;

		protected int OutputId { get; set; }
		protected int ScheduleId { get; set; }
		protected string ProgressBarTitle { get; set; }
		protected string ProgressBarCaption { get; set; }
		protected string ProgressBarAllOutputCnt { get; set; }
		protected string ProgressBarOutputStartNo { get; set; }
		protected string ProgressBarCancelBtnText { get; set; }
		/// <summary>
		/// Kept as text; it stays "false" unless the request sends a non-empty force_output value.
		/// </summary>
		protected string ForceOutput { get; set; }
		
		/// <summary>
		/// Passes EventArgs.Empty when no argument is given, so handlers never receive null.
		/// </summary>
		protected void OutputComplete(EventArgs arg = null)
		{
			if (arg != null) {
				OnOutputComplete(this, arg);
			}
			else {
				OnOutputComplete(this, EventArgs.Empty);
			}
		}
		protected void TaskComplete(EventArgs arg = null)
		{
			if (arg != null) {
				OnTaskComplete(this, arg);
			}
			else {
				OnTaskComplete(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Filled in request order by the constructor; duplicates are kept.
		/// </summary>
		protected IList<int> ProjectorIds { get; set; }
		
		public AbstractOutput(Parameter parameter, RegContentFactory factory)
		{
			this.ProjectorIds = new List<int>();
			this.Factory = factory;
			// Set before parsing so the default holds when force_output is absent or empty.
			this.ForceOutput = "false";
			
			int scheduleId = 0;
			int outputId = 0;
			// Same checks as OutputScheduleData.Request, so a run built without that method still
			// rejects incomplete requests; errors carry the raw parameter text.
			if (!parameter.ContainsKey(OutputScheduleData.ParameterName.ScheduleId) || !int.TryParse(parameter[OutputScheduleData.ParameterName.ScheduleId], out scheduleId))
				throw new SignageWinException(OutputScheduleData.ErrorCode.NullScheduleId, parameter.OriginalValue);
			if (!parameter.ContainsKey(OutputScheduleData.ParameterName.OutputTo))
				throw new SignageWinException(OutputScheduleData.ErrorCode.NullOutputTo, parameter.OriginalValue);
			if (!parameter.ContainsKey(OutputScheduleData.ParameterName.ProjectorId))
				throw new SignageWinException(OutputScheduleData.ErrorCode.NullProjectorId, parameter.OriginalValue);
			
			// A missing or non-numeric output_id leaves OutputId at 0.
			if (parameter.ContainsKey(OutputScheduleData.ParameterName.OutputId))
				int.TryParse(parameter[OutputScheduleData.ParameterName.OutputId], out outputId);
			if (parameter.ContainsKey(OutputScheduleData.ParameterName.ForceOutput))
				if(!string.IsNullOrEmpty(parameter[OutputScheduleData.ParameterName.ForceOutput]))
					ForceOutput = parameter[OutputScheduleData.ParameterName.ForceOutput];
			
			this.ScheduleId = scheduleId;
			this.OutputId = outputId;
			// The progress texts are copied only when present, non-empty and not the literal words
			// "null" or "undefined". Otherwise they stay null.
			if (parameter.ContainsKey(OutputScheduleData.ParameterName.Title)
			    && !string.IsNullOrEmpty(parameter[OutputScheduleData.ParameterName.Title])
			    && parameter[OutputScheduleData.ParameterName.Title] != "null"
			    && parameter[OutputScheduleData.ParameterName.Title] != "undefined")
				ProgressBarTitle = parameter[OutputScheduleData.ParameterName.Title];
			
			if (parameter.ContainsKey(OutputScheduleData.ParameterName.Caption)
			    && !string.IsNullOrEmpty(parameter[OutputScheduleData.ParameterName.Caption])
			    && parameter[OutputScheduleData.ParameterName.Caption] != "null"
			    && parameter[OutputScheduleData.ParameterName.Caption] != "undefined")
				ProgressBarCaption = parameter[OutputScheduleData.ParameterName.Caption];
			
			if (parameter.ContainsKey(OutputScheduleData.ParameterName.AllOutputCnt)
			    && !string.IsNullOrEmpty(parameter[OutputScheduleData.ParameterName.AllOutputCnt])
			    && parameter[OutputScheduleData.ParameterName.AllOutputCnt] != "null"
			    && parameter[OutputScheduleData.ParameterName.AllOutputCnt] != "undefined")
				ProgressBarAllOutputCnt = parameter[OutputScheduleData.ParameterName.AllOutputCnt];
			
			if (parameter.ContainsKey(OutputScheduleData.ParameterName.OutputStartNo)
			    && !string.IsNullOrEmpty(parameter[OutputScheduleData.ParameterName.OutputStartNo])
			    && parameter[OutputScheduleData.ParameterName.OutputStartNo] != "null"
			    && parameter[OutputScheduleData.ParameterName.OutputStartNo] != "undefined")
				ProgressBarOutputStartNo = parameter[OutputScheduleData.ParameterName.OutputStartNo];

			if (parameter.ContainsKey(OutputScheduleData.ParameterName.CancelBtnText)
			    && !string.IsNullOrEmpty(parameter[OutputScheduleData.ParameterName.CancelBtnText])
			    && parameter[OutputScheduleData.ParameterName.CancelBtnText] != "null"
			    && parameter[OutputScheduleData.ParameterName.CancelBtnText] != "undefined")
				ProgressBarCancelBtnText = parameter[OutputScheduleData.ParameterName.CancelBtnText];
			
			// Split always returns at least one element, so an empty projector_id gives [""]. That
			// empty element fails the IsNullOrEmpty check and throws InvalidProjectorId. Example:
			// "3,5" adds 3 and 5, while "3,,5" throws after adding 3.
			string[] projectorIds = parameter[OutputScheduleData.ParameterName.ProjectorId].Split(',');
			if (projectorIds.Length > 0)
			{
				int id;
				foreach (string i in projectorIds)
				{
					if (string.IsNullOrEmpty(i) || !int.TryParse(i, out id))
						throw new SignageWinException(OutputScheduleData.ErrorCode.InvalidProjectorId, parameter.OriginalValue);
					ProjectorIds.Add(id);
				}
			}
			else
				throw new SignageWinException(OutputScheduleData.ErrorCode.InvalidProjectorId, parameter.OriginalValue);
		}
		
		/// <summary>
		/// Drops everything up to and including the first '/': "a/b/c" gives "b/c". With no '/',
		/// IndexOf returns -1, so Substring(0) returns the whole url.
		/// </summary>
		protected string ConvertToProjectorUrl(string url)
		{
			int idx = url.IndexOf('/');
			return url.Substring(idx + 1);
		}
		
		/// <summary>
		/// Runs the export synchronously. Failures are thrown as exceptions, which
		/// OutputScheduleData.Request turns into failure XML.
		/// </summary>
		internal abstract void Execute();

	}
}
