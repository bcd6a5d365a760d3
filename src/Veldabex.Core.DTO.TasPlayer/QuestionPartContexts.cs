using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO.TasPlayer
{
    /// <summary>
    /// A value, open or cloze question part as the TAS player gets it.
    /// </summary>
    public class ValueQuestionPartContext
    {
        /// <summary>
        /// The lower-case property names are the member names the TAS player receives. Renaming one
        /// changes what it gets.
        /// </summary>
        public Guid id { get; set; }
        public List<ValueAnswerPartContext> answerparts { get; set; }
    }

    public class ValueAnswerPartContext
    {
        public int subtype { get; set; }
        public string text { get; set; }
        /// <summary>
        /// The bounds are kept as text and are not parsed here.
        /// </summary>
        public string lowerbound { get; set; }
        public string upperbound { get; set; }
        public bool intonly { get; set; }
        public bool withoutyear { get; set; }
        public bool correct { get; set; }
        public string correctionViewTooltip { get; set; }
    }

    /// <summary>
    /// A choice question part as the TAS player gets it.
    /// </summary>
    public class ChoiceQuestionPartContext
    {
        public Guid id { get; set; }
        public string text { get; set; }
        public List<ChoiceAnswerPartContext> answerparts { get; set; }
    }

    public class ChoiceAnswerPartContext
    {
        /// <summary>
        /// Choice answer parts carry an id, while value answer parts have none.
        /// </summary>
        public Guid id { get; set; }
        public string text { get; set; }
        public bool selected { get; set; }
        public bool correct { get; set; }
        public string correctionViewTooltip { get; set; }
    }
}
