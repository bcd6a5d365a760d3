using System;

namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Answer specification for simple valued answers
    /// </summary>
    [Serializable]
    public abstract class AnswerValueSpecification : AnswerSpecification {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        protected AnswerValueSpecification() { 
        }

        /// <summary>
        /// Derived copy constructors chain through here to the base copy constructor.
        /// </summary>
        protected AnswerValueSpecification(AnswerValueSpecification that):base(that)
        {

        }
        #endregion
	}
}
