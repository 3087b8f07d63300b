using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SelleLix.RevitPlugin.Models
{
    /// <summary>
    /// What applying one fix plan did, with the plan that reverses it when it was Applied.
    /// </summary>
    public class FixApplyResult
    {
        /// <summary>
        /// The undo plan and both states may be null. With default serializer settings they are
        /// written as JSON null rather than left out.
        /// </summary>
        public FixApplyResult(string issueId, FixApplyStatus status, string message, FixPlan? undoPlan,
            Dictionary<string, object>? oldState, Dictionary<string, object>? newState)
        {
            IssueId = issueId;
            Status = status;
            Message = message;
            UndoPlan = undoPlan;
            OldState = oldState;
            NewState = newState;
        }

        [JsonProperty("issue_id")]
        public string IssueId { get; }

        /// <summary>
        /// Written as the member's name, not its number, so renaming a FixApplyStatus member
        /// changes the JSON that readers see.
        /// </summary>
        [JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))]
        public FixApplyStatus Status { get; }

        [JsonProperty("message")]
        public string Message { get; }

        [JsonProperty("undo_plan")]
        public FixPlan? UndoPlan { get; }

        [JsonProperty("old_state")]
        public Dictionary<string, object>? OldState { get; }

        [JsonProperty("new_state")]
        public Dictionary<string, object>? NewState { get; }
    }
}
