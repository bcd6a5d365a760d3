using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Base class for all Answer-Types. 
    /// </summary>
	
	[Serializable]
	public abstract class Answer : IXmlSerializable, ICloneable
	{
        #region IXmlSerializable Members

        /// <summary>
        /// Initializes the Object from XML.
        /// </summary>
        /// <param name="reader">The Xml Reader to be used. Must be AFTER the opening tag of the inheriting class.</param>
        /// <param name="options">SerializeOptions - not used currently.</param>
        public abstract void FromXml(XmlReader reader, SerializeOptions options);


        /// <summary>
        /// Insert the XML representation of Answer in the
        /// next position of the Xml stream
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        /// <param name="options">Options</param>
        public abstract void ToXml(XmlWriter writer, SerializeOptions options);


        #endregion

        #region ICloneable Members

        /// <summary>
        /// Creates a deep copy of this object.
        /// </summary>
        /// <returns>New object</returns>
        public abstract object Clone();

        #endregion

        /// <summary>
        /// Protected constructor.
        /// </summary>
        protected Answer()
        {
        }


        /// <summary>
        /// Protected Copy constructor for inheriting classes.
        /// </summary>
        /// <param name="that">Object does not need to be the same type.</param>
        protected Answer(Answer that)
		{
		}
    }
}
