namespace Veldabex.BizObjects.Tas
{
    #region Using Directives

    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Web.UI;

    using WELRODOR.Utils;
    using Veldabex.Core;
    using Veldabex.BizObjects.Tas.Questions;
    using Veldabex.BizObjects.Tas.Tests;
    using Veldabex.BizObjects.Tas.Answers;
    using Veldabex.BizObjects.DataObjects;
    using log4net;
    using WELRODOR.Utils.DataObjects;
    using static Tests.Test;
    using System.Linq;
    using System.IO;
    using System.Net.Mime;
    using System.Security.Cryptography;
    #endregion

    /// <summary>
    /// Result dependent css classes
    /// </summary>
    public class ResultStyles
    {
        /// <summary>
        /// CSS Style of the article info rows in the detailed result view
        /// </summary>
        public static string HeadlineCSS = "ResultHeadLine";

        /// <summary>
        /// CSS Style of the page column (left column, with user info) in the detailed result view
        /// </summary>
        public static string PageColumnCSS = "ResultPageColumn";

        /// <summary>
        /// CSS Style of user data
        /// </summary>
        public static string UserDataCSS = "ResultUserData";

        public static string ContentDataTableCSS = "ResultContentDataTable";
        /// <summary>
        /// CSS Style of the user data table 
        /// (table with columns "first row": user data(on the left side); 
        /// "second row": article contents(correct solution and section for questions) (on the right side));
        /// It doesn't matter what data is shown on right or left side, it can be also article contents on the left side and user data on the rigth side.
        /// </summary>
        public static string UserDataTableCSS = "ResultUserDataTable";
        /// <summary>
        /// CSS Style of the selected article contents in the detailed result view 
        /// </summary>
        public static string ContentCSS = "ResultContent";

        /// <summary>
        /// CSS Style of the test- or subject-group name column
        /// </summary>
        public static string TestNameCSS = "ResultTestNameColumn";

        /// <summary>
        /// CSS Style of the topic name column
        /// </summary>
        public string TopicGroupColumCSS = "ResultTopicNameColumn";

        /// <summary>
        /// CSS Style of the topic name column
        /// </summary>
        public static string TopicColumnCSS = "ResultTopicColumn";

        /// <summary>
        /// CSS Style of result rows
        /// </summary>
        public static string ColumnCSS = "ResultColumn";

        /// <summary>
        /// CSS Style of the complete result
        /// </summary>
        public static string ResultsCSS = "ResultUserData";

        /// <summary>
        /// CSS Style of the result header
        /// </summary>
        public static string TestResultHeaderCSS = "TestResultHeader";

        public ResultStyles()
        {
        }
    }
    /// <summary>
    /// Defines options for test or test session rendering
    /// </summary>
    public class RenderOptions
    {
        /// <summary>
        /// Sets all questions mode to read only(no changes possible) or writable mode(changes possible, ex. in rating questions)
        /// </summary>		
        public bool ReadOnly = true;

        /// <summary>
        /// Turns the feedback on (possible in single and multiple choice question, gap texts and polls) or off for all questions in readOnly mode
        /// </summary>
        public bool Feedback;

        /// <summary>
        ///  Turns the feedback on (possible in single and multiple choice question, gap texts and polls) or off for all questions in readOnly mode
        /// </summary>
        public bool SummaryFeedback;

        /// <summary>
        /// Turns the solution in feedbak on(only items, that has soulution) or off
        /// </summary>
        public bool ShowSolution;

        public int RandomizeSeed;

        public bool OfflineMode;
        /// <summary>
        /// Path to the root directory.
        /// </summary>
        public string BinaryDirectory = "";
        /// <summary>
        /// URL path to the images directory for embedded images like images in question text,...
        /// </summary>
        public string ImagesPath = "";

        /// <summary>
        /// Css content that gets serialized so that it can be used for serverside rendering
        /// </summary>
        public WELRODOR.Utils.CssDocument CssDocument = new WELRODOR.Utils.CssDocument(string.Empty);

        /// <summary>
        /// Culture to use when rendering output.
        /// </summary>
        public System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo("de-DE");

        /// <summary>
        /// Language id used for navigation elements
        /// </summary>
        public int NavigationLanguageId = 1031;
    }

    [Serializable()]
    public class SerializeOptions
    {
        /// <summary>
        /// Culture to use when serializing with numbers.
        /// </summary>
        public static System.Globalization.CultureInfo s_SerializeCulture = new System.Globalization.CultureInfo("de-DE");

        public SerializeOptions()
        {
        }

        public SerializeOptions(bool recursive, int depth)
        {
            this.Recursive = recursive;
            this.Depth = depth;
        }

        /// <summary>
        /// Creates options with the given content setting.
        /// </summary>
        /// <param name="withoutContent">Wether or not the content should be serialized.</param>
        public SerializeOptions(bool withoutContent)
        {
            this.WithoutContent = withoutContent;
        }

        /// <summary>
        /// copy constructor.
        /// </summary>
        /// <param name="that">what the new SerializeOption should be like</param>
        public SerializeOptions(SerializeOptions that)
        {
            this.AddRandomlyAssignedQuestionIds = that.AddRandomlyAssignedQuestionIds;
            this.AllowEmptyName = that.AllowEmptyName;
            this.AnswerOnly = that.AnswerOnly;
            this.BOLanguageId = that.BOLanguageId;
            this.CorrectnessInformation = that.CorrectnessInformation;
            this.Depth = that.Depth;
            this.Recursive = that.Recursive;
            this.WithoutContent = that.WithoutContent;
            this.WithoutQuestions = that.WithoutQuestions;
            this.WithoutCache = that.WithoutCache;
            this.LoadTestFromCache = that.LoadTestFromCache;
            this.StoreBinaryInXml = that.StoreBinaryInXml;
            this.OnProgress = that.OnProgress;
        }

        /// <summary>
        ///  Will add questionIds assigned to each question.
        /// </summary>
        public bool AddRandomlyAssignedQuestionIds;

        /// <summary>
        /// Will allow empty question names (default is true across the complete system).
        /// </summary>
        public bool AllowEmptyName;

        /// <summary>
        /// Better name would be GradingMode.
        /// Indicates whether test grading mode. 
        /// If it's set for Test, the question's content builds exclusively answer stuff, doesn`t serialize input components (editboxes, radiobuttons, checkboxe).
        /// It`s important only if the bizObject will be serialized on server side.
        /// This attribute will be passed automatically to all question BizObjects.
        /// </summary>
        public bool AnswerOnly;

        /// <summary>
        /// ID of language to use for BOs.
        /// </summary>
        public int BOLanguageId = System.Globalization.CultureInfo.GetCultureInfo("de-DE").LCID;

        /// <summary>
        /// Indicates wheather the serialization should contain information about the correctness of the answers.
        /// </summary>
        public bool CorrectnessInformation = true;

        /// <summary>
        /// Max Node-Serialization Depth (how far to call recursivly on childs), if not set, default is -1 (which means no limit)
        /// Depth 0 will only serialize the item itself, no childs.
        /// Depth 1 will serialize the BO and it's direct childs
        /// etc.pp
        /// </summary>
        public int Depth = -1;

        /// <summary>
        /// Recursively load all associated objects.
        /// </summary>
        public bool Recursive = true;

        public bool StoreBinaryInXml = true;

        /// <summary>
        /// Indicates wether or not the glossary note content should be serialized.
        /// </summary>
        public bool WithoutContent;

        /// <summary>
        /// Indicates wether or not questions should be serialized.
        /// CAUTION: Using this feature for Tests implies that answers shouldn't be countered!
        /// </summary>
        public bool WithoutQuestions;

        /// <summary>
        /// Ignore the Test-Cache
        /// </summary>
        public bool WithoutCache;

        /// <summary>
        /// Will load the test from cache only - so no database access is made!
        /// USE ONLY WITH CAUTION!!!!
        /// This is a performancehack for test executions.
        /// This will acitvate the AnswerOnly=true mode, polls are not supported.
        /// </summary>
        public bool LoadTestFromCache;

        public WELRODOR.Utils.LongTermOperationFeedbackDelegate OnProgress;

        public static SerializeOptions Default
        {
            get
            {
                return new SerializeOptions();
            }
        }

        public static SerializeOptions NoQuestions
        {
            get
            {
                SerializeOptions options = new SerializeOptions();
                options.WithoutQuestions = true;
                options.WithoutContent = true;
                return (options);
            }
        }

        public static SerializeOptions NoContent
        {
            get
            {
                SerializeOptions options = new SerializeOptions();
                options.WithoutContent = true;
                return (options);
            }
        }

        public static SerializeOptions SerializeTestWithRandomlyQuestions
        {
            get
            {
                SerializeOptions options = new SerializeOptions();
                options.AddRandomlyAssignedQuestionIds = true;
                return (options);
            }
        }

        public static SerializeOptions TestInfo
        {
            get
            {
                SerializeOptions options = new SerializeOptions(false, 0);

                // no tests questions, articles are needed
                options.WithoutContent = true;
                return (options);
            }
        }

        public static SerializeOptions QuickTestInfo
        {
            get
            {
                SerializeOptions options = new SerializeOptions(false, 0);

                // no tests questions, articles are needed
                options.WithoutContent = true;

                // this will get the test from cache, don't use witout really good reasons!
                options.LoadTestFromCache = true;
                return (options);
            }
        }

        public static SerializeOptions NoCache
        {
            get
            {
                SerializeOptions options = new SerializeOptions();
                options.WithoutCache = true;
                return (options);
            }
        }


        public override bool Equals(object obj)
        {
            //Falls das geliefete Objekt null ist, kann dieses auf keinen Fall gleich
            //zu diesem Objekt (!=null) sein!
            if (obj == null)
            {
                return false;
            }
            if (this.GetType() != obj.GetType())
            {
                return false;
            }

            SerializeOptions SO = ((SerializeOptions)obj);

            if (!this.AddRandomlyAssignedQuestionIds.Equals(SO.AddRandomlyAssignedQuestionIds))
            {
                return false;
            }
            if (!this.AllowEmptyName.Equals(SO.AllowEmptyName))
            {
                return false;
            }
            if (!this.AnswerOnly.Equals(SO.AnswerOnly))
            {
                return false;
            }
            if (!this.BOLanguageId.Equals(SO.BOLanguageId))
            {
                return false;
            }
            if (!this.CorrectnessInformation.Equals(SO.CorrectnessInformation))
            {
                return false;
            }
            if (!this.Depth.Equals(SO.Depth))
            {
                return false;
            }
            if (!this.LoadTestFromCache.Equals(SO.LoadTestFromCache))
            {
                return false;
            }
            if (!this.Recursive.Equals(SO.Recursive))
            {
                return false;
            }
            if (!this.StoreBinaryInXml.Equals(SO.StoreBinaryInXml))
            {
                return false;
            }
            if (!this.WithoutContent.Equals(SO.WithoutContent))
            {
                return false;
            }
            if (!this.WithoutQuestions.Equals(SO.WithoutQuestions))
            {
                return false;
            }
            if (!this.WithoutCache.Equals(SO.WithoutCache))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + this.AddRandomlyAssignedQuestionIds.GetHashCode();
                hash = hash * 31 + this.AllowEmptyName.GetHashCode();
                hash = hash * 31 + this.AnswerOnly.GetHashCode();
                hash = hash * 31 + this.BOLanguageId.GetHashCode();
                hash = hash * 31 + this.CorrectnessInformation.GetHashCode();
                hash = hash * 31 + this.Depth.GetHashCode();
                hash = hash * 31 + this.LoadTestFromCache.GetHashCode();
                hash = hash * 31 + this.Recursive.GetHashCode();
                hash = hash * 31 + this.StoreBinaryInXml.GetHashCode();
                hash = hash * 31 + this.WithoutContent.GetHashCode();
                hash = hash * 31 + this.WithoutQuestions.GetHashCode();
                hash = hash * 31 + this.WithoutCache.GetHashCode();
                return hash;
            }
        }


    }
}
