using System;
using System.Resources;
using System.Drawing;
using System.Security.Permissions;
using System.Security;
using FlexCel.Core;
using System.Drawing.Imaging;
using System.IO.Compression;

namespace FlexCel.Pdf
{
    /// <summary>
    /// Contains information about Title, subject, author, keywords and creator of the document.
    /// </summary>
    public class TPdfProperties
    {
        /// <summary>
        /// Creates a new object of type <see cref="TPdfProperties"/>.
        /// </summary>
        public TPdfProperties()
        {

        }
        /// <summary>
        /// Creates a new object of type <see cref="TPdfProperties"/>.
        /// </summary>
        /// <param name="aTitle">Title of the document.</param>
        /// <param name="aAuthor">Author of the document.</param>
        /// <param name="aSubject">Subject of the document.</param>
        /// <param name="aKeywords">Keywords for searching of the document.</param>
        /// <param name="aCreator">Application that created the original document from which the PDF file has been converted.</param>
        public TPdfProperties(string aTitle, string aAuthor, string aSubject, string aKeywords, string aCreator)
        {
            // Values are stored as given, with no null or empty check. With the parameterless
            // constructor every property stays null until set.
            _title = aTitle;
            _author = aAuthor;
            _subject = aSubject;
            _keywords = aKeywords;
            _creator = aCreator;
        }

        private string _title;
        /// <summary>
        /// Title of the document.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        private string _author;
        /// <summary>
        /// Author of the document.
        /// </summary>
        public string Author
        {
            get { return _author; }
            set { _author = value; }
        }

        private string _subject;
        /// <summary>
        /// Subject of the document.
        /// </summary>
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        private string _keywords;
        /// <summary>
        /// Keywords for searching of the document.
        /// </summary>
        public string Keywords
        {
            get { return _keywords; }
            set { _keywords = value; }
        }

        private string _creator;
        /// <summary>
        /// Application that created the original document from which the PDF file has been converted.
        /// </summary>
        public string Creator 
        {
            get { return _creator; }
            set { _creator = value; }
        }
    }

    /// <summary>
    /// Contains the properties of a PDF comment.
    /// </summary>
    public class TPdfCommentProperties
    {
        /// <summary>
        /// Constructs a new <see cref="TPdfCommentProperties"/> object.
        /// </summary>
        /// <param name="aCommentType">Type of comment. It can be either an annotation or a drawing.</param>
        /// <param name="aIcon">Icon that will be show when the comment is collapsed.</param>
        /// <param name="aOpacity">Comment opacity. 1 is fully opaque, 0 fully transparent.</param>
        /// <param name="aBackgroundColor">Backround or fill color for the comment.</param>
        /// <param name="aLineColor">Foreground, line and text color for the comment.</param>	
        public TPdfCommentProperties(TPdfCommentType aCommentType, TPdfCommentIcon aIcon, float aOpacity, Color aBackgroundColor, Color aLineColor)
        {
            // Opacity is stored without range checking. A value outside 0 to 1 is kept exactly as
            // passed.
            _commentType = aCommentType;
            _icon = aIcon;
            _opacity = aOpacity;
            _backgroundColor = aBackgroundColor;
            _lineColor = aLineColor;
        }

        /// <summary>
        /// Constructs a new <see cref="TPdfCommentProperties"/> object copying the values of <paramref name="aProps"/>
        /// </summary>
        /// <param name="aProps">Object to copy the values from.</param>
        public TPdfCommentProperties(TPdfCommentProperties aProps)
        {
            // aProps must not be null. The colors and opacity are value types, so later changes to
            // aProps do not reach this copy.
            _commentType = aProps.CommentType;
            _icon = aProps.Icon;
            _opacity = aProps.Opacity;
            _backgroundColor = aProps.BackgroundColor;
            _lineColor = aProps.LineColor;
        }

        private TPdfCommentType _commentType;
        /// <summary>
        /// Comment type of a PDF annotation.
        /// </summary>
        public TPdfCommentType CommentType
        {
            get { return _commentType; }
            set { _commentType = value; }
        }

        private TPdfCommentIcon _icon;
        /// <summary>
        /// Icon to be drawn when a comment is collapsed.
        /// </summary>
        public TPdfCommentIcon Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        /// <summary>
        /// No clamping is done here. Callers rely on 1 meaning opaque and 0 invisible, so values
        /// outside that range are passed on unchanged.
        /// </summary>
        private float _opacity;
        /// <summary>
        /// Opacity of a comment. 1 is opaque, 0 is invisible.
        /// </summary>
        public float Opacity
        {
            get { return _opacity; }
            set { _opacity = value; }
        }

        /// <summary>
        /// Color is a struct, so the getter returns a copy. Changing the returned value does not
        /// change this comment.
        /// </summary>
        private Color _backgroundColor;
        /// <summary>
        /// Background color of the comment. This is the fill color for 
        /// comments that have it.
        /// </summary>
        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set { _backgroundColor = value; }
        }

        private Color _lineColor;
        /// <summary>
        /// Color of the line and text of the comment.
        /// </summary>
        public Color LineColor
        {
            get { return _lineColor; }
            set { _lineColor = value; }
        }

    }
}
