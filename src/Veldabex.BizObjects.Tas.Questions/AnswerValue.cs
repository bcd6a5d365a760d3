using System;
using System.Xml;
namespace Veldabex.BizObjects.Tas.Questions {
    /// <summary>
    /// Abstract base representation of a simple valued answer
    /// </summary>
    [Serializable]
    public abstract class AnswerValue : Answer, System.ICloneable
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        protected AnswerValue(){}

        /// <summary>
        /// AnswerValue adds no state, so copying is left entirely to Answer.
        /// </summary>
        protected AnswerValue(AnswerValue that) : base(that)
        {

        }
        #endregion


        #region Deserialization

        /// <summary>
        /// Reads a simple valued answer from the given <see cref="XmlReader"/>
        /// </summary>
        /// <param name="reader"><see cref="System.Xml.XmlReader">XmlReader</see> to read from</param>
        public override abstract void FromXml(XmlReader reader, SerializeOptions options);
        #endregion

        #region Serialization

        /// <summary>
        /// Writes the answer to the given <see cref="XmlWriter"/>
        /// </summary>
        /// <param name="writer"><see cref="System.Xml.XmlWriter">XmlWriter</see> to write to</param>
        public override abstract void ToXml(XmlWriter writer, SerializeOptions options);
        #endregion

        #region Clone
        /// <summary>
        /// Redeclared abstract so that every concrete value answer must supply its own Clone,
        /// FromXml and ToXml, even where Answer already implements them.
        /// </summary>
        public override abstract object Clone();
        #endregion
    }
}
