using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// A waste type question and its answer.
    /// </summary>
    public class Question
    {
        private static readonly string LogSource = "Question";

        /// <summary>The question.</summary>
        [JsonProperty("Question")]
        public string Text { get; set; }

        /// <summary>The answer.</summary>
        public string Answer { get; set; }

        /// <summary>
        /// True when every answer in the JSON list is filled; unreadable text: false.
        /// </summary>
        public static bool AllQuestionsAnswered(string json)
        {
            try
            {
                var questions = JsonConvert.DeserializeObject<List<Question>>(json);
                return questions != null && questions.All(x => !string.IsNullOrWhiteSpace(x.Answer));
            }
            catch (JsonException ex)
            {
                GenLib.Utils.Logger.Warn(LogSource, string.Format("Unreadable answers: {0}", ex.Message));
                return false;
            }
        }
    }
}
