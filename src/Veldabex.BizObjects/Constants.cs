using Veldabex.Core.Configuration;
using Veldabex.Core.Helpers;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Gets the globally needed action names.
    /// </summary>
    /// <returns>enums</returns>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum EnumAction
    {
        /// <summary>
        /// Represents the string to be used when creating a new User
        /// </summary>
        ActNewUser = 1,

        /// <summary>
        /// Represents the string to be used when changing the properties of an existing User
        /// </summary>
        ActEditUser = 2,

        /// <summary>
        /// Represents the string to be used when deleting an existing User
        /// </summary>
        ActDeleteUser = 3,

        /// <summary>
        /// Represents the string to be used when changing a user's password
        /// </summary>
        ActSetUserPassword = 4,

        /// <summary>
        /// Represents the string to be used when changing the roles assigned to a user
        /// </summary>
        ActAssignRole2User = 5,

        /// <summary>
        /// Represents the string to be used when creating a new target group
        /// </summary>
        ActNewTargetGroup = 6,

        /// <summary>
        /// Represents the string to be used when changing all target group properties
        /// </summary>
        ActEditTargetGroup = 7,

        /// <summary>
        /// Represents the string to be used when deleting a target group
        /// </summary>
        ActDeleteTargetGroup = 8,

        /// <summary>
        /// Represents the string to be used when assigning an existing user to a target group
        /// </summary>
        ActAssignUserToTargetGroup = 9,

        /// <summary>
        /// Represents the string to be used when deleting an assignment of an existing user to an target group
        /// </summary>
        ActRemoveUserFromTargetGroup = 10,

        /// <summary>
        /// Represents the string to be used when importing a theme via the import wizard
        /// </summary>
        ActImportTheme = 11,

        /// <summary>
        /// Represents the string to be used when deleting a theme (in the Recycle Bin)
        /// </summary>
        ActDeleteTheme = 12,

        /// <summary>
        /// Represents the string to be used when changing an existing theme
        /// </summary>
        ActEditTheme = 13,

        /// <summary>
        /// Represents the string to be used when deleting a Theme (to the Recycle Bin)
        /// </summary>
        ActRemoveTheme = 14,

        /// <summary>
        /// Represents the string to be used when creating a new Test
        /// </summary>
        ActNewTest = 15,

        /// <summary>
        /// Represents the string to be used when changing an existing Test
        /// </summary>
        ActEditTest = 16,

        /// <summary>
        /// Represents the string to be used when deleting a test (in the Recycle Bin)
        /// </summary>
        ActDeleteTest = 17,

        /// <summary>
        /// Represents the string to be used when importing a new Test form the Import file
        /// </summary>
        ActImportTest = 18,

        /// <summary>
        /// Represents the string to be used when creating a new Question
        /// </summary>
        ActNewQuestion = 19,

        /// <summary>
        /// Represents the string to be used when changing an existing Question
        /// </summary>
        ActEditQuestion = 20,

        /// <summary>
        /// Represents the string to be used when deleting a question
        /// </summary>
        ActDeleteQuestion = 21,

        /// <summary>
        /// Represents the string to be used when importing a new question
        /// </summary>
        ActImportQuestion = 22,

        /// <summary>
        /// Represents the string to be used when setting the block status of an existing question
        /// </summary>
        ActBlockUnblockQuestion = 23,

        /// <summary>
        /// Represents the string to be used when accessing Question Pool Management
        /// </summary>
        ActManageQuestionPoolPermissions = 24,

        /// <summary>
        /// Represents the string to be used when creating a new training
        /// </summary>
        ActNewTraining = 25,

        /// <summary>
        /// Represents the string to be used when changing all training properties
        /// </summary>
        ActEditTraining = 26,

        /// <summary>
        /// Represents the string to be used when deleting a training in the recycled bin
        /// </summary>
        ActDeleteTraining = 27,

        /// <summary>
        /// Represents the string to be used when importing a new training from the import file
        /// </summary>
        ActImportTraining = 28,

        /// <summary>
        /// Represents the string to be used when creating a new Module
        /// </summary>
        ActNewModule = 29,

        /// <summary>
        /// Represents the string to be used when changing all module properties
        /// </summary>
        ActEditModule = 30,

        /// <summary>
        /// Represents the string to be used when deleting a module in the recycled bin
        /// </summary>
        ActDeleteModule = 31,

        /// <summary>
        /// Represents the string to be used when assigning an item to an module
        /// </summary>
        ActAssignItemToModule = 32,

        /// <summary>
        /// Represents the string to be used when removing an assigned item from an module
        /// </summary>
        ActRemoveItemFromModule = 33,

        /// <summary>
        /// Represents the string to be used when setting the mode of item assignment for an module
        /// </summary>
        ActSetModuleItemAssignmentMode = 34,

        /// <summary>
        /// Represents the string to be used when assigning an training to an module
        /// </summary>
        ActAssignTrainingToModule = 35,

        /// <summary>
        /// Represents the string to be used when creating a new education offer
        /// </summary>
        ActNewEduOffer = 36,

        /// <summary>
        /// Represents the string to be used when changing all education offer properties
        /// </summary>
        ActEditEduOffer = 37,

        /// <summary>
        /// Represents the string to be used when deleting a education offer in the recycled bin
        /// </summary>
        ActDeleteEduOffer = 38,

        /// <summary>
        /// Represents the string to be used when assigning an item to an education offer
        /// </summary>
        ActAssignModuleToEduOffers = 39,

        /// <summary>
        /// Represents the string to be used when assigning an education offer to an target group
        /// </summary>
        ActAssignEduOfferToTargetGroup = 40,

        /// <summary>
        /// Represents the string to be used when adding library items
        /// </summary>
        ActImportLibrary = 41,

        /// <summary>
        /// Represents the string to be used when changing all library item properties
        /// </summary>
        ActEditLibrary = 42,

        /// <summary>
        /// Represents the string to be used when deleting a library item in the recycled bin
        /// </summary>
        ActDeleteLibrary = 43,

        /// <summary>
        /// Represents the string to be used when removing a library item (with mark as deleted)
        /// </summary>
        ActRemoveLibrary = 44,

        /// <summary>
        /// Represents the string to be used when importing a new document
        /// </summary>
        ActImportDocument = 45,

        /// <summary>
        /// Represents the string to be used when changing all document properties
        /// </summary>
        ActEditDocument = 46,

        /// <summary>
        /// Represents the string to be used when deleting a document
        /// </summary>
        ActDeleteDocument = 47,

        /// <summary>
        /// Represents the string to be used when removing a document with mark as deleted
        /// </summary>
        ActRemoveDocument = 48,

        /// <summary>
        /// Represents the string to be used when replacing a document by another version of it
        /// </summary>
        ActReplicateDocument = 49,

        /// <summary>
        /// Represents the string to be used when publishing a new link
        /// </summary>
        ActNewLink = 50,

        /// <summary>
        /// Represents the string to be used when changing all link properties
        /// </summary>
        ActEditLink = 51,

        /// <summary>
        /// Represents the string to be used when deleting a link
        /// </summary>
        ActDeleteLink = 52,

        /// <summary>
        /// Represents the string to be used when importing (uploading) new files
        /// </summary>
        ActFileUpload = 53,

        /// <summary>
        /// Represents the string to be used when creating certificate template
        /// </summary>
        ActNewCertificate = 54,

        /// <summary>
        /// Represents the string to be used when changing all certificate template properties
        /// </summary>
        ActEditCertificate = 55,

        /// <summary>
        /// Represents the string to be used when deleting a certificate template in recycled bin
        /// </summary>
        ActDeleteCertificate = 56,

        /// <summary>
        /// Represents the string to be used when replacing a theme by another version of it
        /// </summary>
        ActReplicateTheme = 57,

        /// <summary>
        /// Represents the string to be used when replacing a library by another version of it
        /// </summary>
        ActReplicateLibrary = 58,

        /// <summary>
        /// Represents the string to be used when replacing a additional material file by another version of it
        /// </summary>
        ActReplicateAdditionalMaterial = 59,

        /// <summary>
        /// Represents the string to be used when replacing a additional material file by another version of it
        /// </summary>
        ActReplicateTrainingFiles = 60,

        /// <summary>
        /// Represents the string to be used when creating a new forum
        /// </summary>
        ActNewForum = 61,

        /// <summary>
        /// Represents the string to be used when changing all forum properties
        /// </summary>
        ActEditForum = 62,

        /// <summary>
        /// Represents the string to be used when deleting a forum in the recycled bin
        /// </summary>
        ActDeleteForum = 63,

        /// <summary>
        /// Represents the string to be used when deleting forum entries
        /// </summary>
        ActDeleteForumItem = 64,

        /// <summary>
        /// Represents the string to be used when creating a new dataexchange area
        /// </summary>
        ActNewDataExchangeArea = 65,

        /// <summary>
        /// Represents the string to be used when changing all dataexchange area properties
        /// </summary>
        ActEditDataExchangeArea = 66,

        /// <summary>
        /// Represents the string to be used when deleting a dataexchange area
        /// </summary>
        ActDeleteDataExchangeArea = 67,

        /// <summary>
        /// Represents the string to be used when assigning a dataexchange area to an target group
        /// </summary>
        ActAssignDataExchangeAreaToTargetgroup = 68,

        /// <summary>
        /// Represents the string to be used when creating a new pinwand item
        /// </summary>
        ActNewPinwandItem = 69,

        /// <summary>
        /// Represents the string to be used when changing all pinwand item properties
        /// </summary>
        ActEditPinwandItem = 70,

        /// <summary>
        /// Represents the string to be used when deleting a pinwand item in the recycled bin
        /// </summary>
        ActDeletePinwandItem = 71,

        /// <summary>
        /// Represents the string to be used when creating a news item
        /// </summary>
        ActNewNews = 72,

        /// <summary>
        /// Represents the string to be used when changing all news item properties
        /// </summary>
        ActEditNews = 73,

        /// <summary>
        /// Represents the string to be used when deleting a news item
        /// </summary>
        ActDeleteNews = 74,

        /// <summary>
        /// Represents the string to be used when creating a new faq
        /// </summary>
        ActNewFAQ = 75,

        /// <summary>
        /// Represents the string to be used when changing all faq properties
        /// </summary>
        ActEditFAQ = 76,

        /// <summary>
        /// Represents the string to be used when deleting a faq
        /// </summary>
        ActDeleteFAQ = 77,

        /// <summary>
        /// Represents the string to be used when enabling sending email to distribution list
        /// </summary>
        ActEnableSendEMailToList = 78,

        /// <summary>
        /// Represents the string to be used when creating a board
        /// </summary>
        ActNewBoard = 79,

        /// <summary>
        /// Represents the string to be used when changing all board properties
        /// </summary>
        ActEditBoard = 80,

        /// <summary>
        /// Represents the string to be used when deleting a board
        /// </summary>
        ActDeleteBoard = 81,

        /// <summary>
        /// Represents the string to be used when synchronizing LemonProfiler results with the Veldabex tool
        /// </summary>
        ActSyncNetucateUsers = 82,

        /// <summary>
        /// Represents the string to be used when resetting all theme data of a mandator
        /// </summary>
        ActResetThemeData = 83,

        /// <summary>
        /// Represents the string to be used when resetting theme data of a mandator per user
        /// </summary>
        ActResetThemeDataPerUser = 84,

        /// <summary>
        /// Represents the string to be used when resetting all test data of a mandator
        /// </summary>
        ActResetTestDataPerUser = 85,

        /// <summary>
        /// Represents the string to be used when creating a report
        /// </summary>
        ActNewReport = 86,

        /// <summary>
        /// Represents the string to be used when editing a report definition
        /// </summary>
        ActEditReport = 87,

        /// <summary>
        /// Represents the string to be used when deleting a report definition
        /// </summary>
        ActDeleteReport = 88,

        /// <summary>
        /// Represents the string to be used when executing a report
        /// </summary>
        ActExecuteReport = 89,

        /// <summary>
        /// Represents the string to be used when deleting an imported report
        /// </summary>
        ActImportReports = 90,

        /// <summary>
        /// Represents the string to be used when deleting an imported report parameter definition
        /// </summary>
        ActDeleteParameter = 91,

        /// <summary>
        /// Represents the string to be used when deleting an imported report parameter type definition
        /// </summary>
        ActDeleteParameterType = 92,

        /// <summary>
        /// Represents the string to be used when updating an per html provided GIF/JPEG/PNG graphics
        /// </summary>
        ActEditGraphics = 93,

        /// <summary>
        /// Represents the string to be used when updating an per html provided stylesheet
        /// </summary>
        ActEditStylesheets = 94,

        /// <summary>
        /// Represents the string to be used when updating an per html provided stylesheet
        /// </summary>
        ActEditInfoText = 95,

        /// <summary>
        /// Represents the string to be used when updating the administration tool main menu
        /// </summary>
        ActEditMenu = 96,

        /// <summary>
        /// Represents the string to be used when updating the restricted file management logic
        /// </summary>
        ActEditRFM = 97,

        /// <summary>
        /// Represents the string to be used when synchronizing Lernwegrecorder results with the Veldabex tool
        /// </summary>
        ActSyncLWR = 98,

        /// <summary>
        /// Represents the string to be used when Veldabex Administrator has deleted active sessions of other users
        /// </summary>
        ActDeleteSessions = 99,

        /// <summary>
        /// Represents the string to be used when creating a new Mandator
        /// </summary>
        ActNewMandator = 100,

        /// <summary>
        /// Represents the string to be used when editing an existing Mandator
        /// </summary>
        ActEditMandator = 101,

        /// <summary>
        /// Represents the string to be used when deleting an existing Mandator
        /// </summary>
        ActDeleteMandator = 102,

        /// <summary>
        /// Represents the string to be used when login as an Admin
        /// </summary>
        ActLogInAsAdmin = 103,

        /// <summary>
        /// Represents the string to be used when assigning a room to an existing training
        /// </summary>
        ActAssignRoom = 104,

        /// <summary>
        /// Represents the string to be used when changing the properties of an existing User
        /// </summary>
        ActEditAdministrator = 105,

        /// <summary>
        /// Represents the string to be used when changing the properties of an existing Appointment
        /// </summary>
        ActEditAppointment = 106,

        /// <summary>
        /// Represents the string to be used when (un)marking a target group as being for homepage teasers (designers only)
        /// </summary>
        ActMarkTargetGroupForHome = 107,

        /// <summary>
        /// Represents the string to be used when creating a new Training
        /// </summary>
        ActNewTrainingTitle = 108,

        /// <summary>
        /// Represents the string to be used when editing an Training
        /// </summary>
        ActEditTrainingTitle = 109,

        /// <summary>
        /// Represents the string to be used when deleting an Titles
        /// </summary>
        ActDeleteTrainingTitle = 110,

        /// <summary>
        /// Represents the string to be used when creating a new Qualification
        /// </summary>
        ActNewQualification = 111,

        /// <summary>
        /// Represents the string to be used when changing all Qualification properties
        /// </summary>
        ActEditQualification = 112,

        /// <summary>
        /// Represents the string to be used when assigning an item to an Qualification
        /// </summary>
        ActAssignItemToQualification = 113,

        /// <summary>
        /// Represents the string to be used when assigning an item to an Qualification
        /// </summary>
        ActAssignTargetGroupToQualification = 114,

        /// <summary>
        /// Represents the string to be used when removing a assigned item from a qualification
        /// </summary>
        ActRemoveItemFromQualification = 115,

        /// <summary>
        /// Represents the string to be used when removing a assigned target group from a qualification
        /// </summary>
        ActRemoveTargetGroupFromQualification = 116,

        /// <summary>
        /// Represents the string to be used when creating a new Item
        /// </summary>
        ActNewItem = 117,

        /// <summary>
        /// Represents the string to be used when editing an Item
        /// </summary>
        ActEditItem = 118,

        /// <summary>
        /// Represents the string to be used when deleting an Item
        /// </summary>
        ActDeleteItem = 119,

        /// <summary>
        /// Represents the string to be used when undoing a mandator deletion
        /// Note: As of now, this is only used in test cases, NOT inside the application
        /// </summary>
        ActUnDeleteMandator = 120,

        /// <summary>
        /// Represents the string to be used when creating a new External Item
        /// </summary>
        ActNewExternalItem = 121,

        /// <summary>
        /// Represents the string to be used when editing an External Item
        /// </summary>
        ActEditExternalItem = 122,

        /// <summary>
        /// Represents the string to be used when deleting an External Item
        /// </summary>
        ActDeleteExternalItem = 123,

        /// <summary>
        /// Represents the string to be used when assigning an user to an External Item
        /// </summary>
        ActAssignExternalItemUser = 124,

        /// <summary>
        /// Represents the string to be used when assigning an user to an External Item
        /// </summary>
        ActUnAssignExternalItemUser = 125,

        /// <summary>
        /// Represents the string to be used when removing a certificate
        /// </summary>
        ActRemoveCertificate = 126,

        /// <summary>
        /// Represents the string to be used when removing educational time
        /// </summary>
        ActRemoveEducationTime = 127,

        /// <summary>
        /// Represents the string to be used when removing status
        /// </summary>
        ActRemoveStatus = 128,

        /// <summary>
        /// Represents the string to be used when correcting educational time
        /// </summary>
        ActCorrectEducationTime = 129,

        /// <summary>
        /// Represents the string to be used when adding educational time
        /// </summary>
        ActAddEducationTime = 130,

        /// <summary>
        /// Represents the string to be used when automatically correcting addend of educational time
        /// </summary>
        ActAutomaticCorrectionAddEducationTime = 131,

        /// <summary>
        /// Represents the string to be used when automatically correcting minuend of educational time
        /// </summary>
        ActAutomaticCorrectionCorrectEducationTime = 132,

        /// <summary>
        /// Represents the string to be used when completing status
        /// </summary>
        ActCompleteStatus = 133,

        /// <summary>
        /// Represents the string to be used when executing an user exchanger
        /// </summary>
        ActExchangerExecuted = 200,

        /// <summary>
        /// Represents the string to be used when simulating an user exchanger
        /// </summary>
        ActExchangerSimulated = 201,

        /// <summary>
        /// Represents the string to be used when importing an user exchange
        /// </summary>
        ActExchangerImported = 212,

        /// <summary>
        /// Represents the string to be used when activating an user exchanger
        /// </summary>
        ActExchangerActivated = 202,

        /// <summary>
        /// Represents the string to be used when deactivating an user exchanger
        /// </summary>
        ActExchangerDeactivated = 203,

        /// <summary>
        /// Represents the string to be used when executing a system job
        /// </summary>
        ActJobExecuted = 204,

        /// <summary>
        /// Represents the string to be used when enabling a system job (activting the execution by the coresponding windows schduled task)
        /// </summary>
        ActJobEnabled = 205,

        /// <summary>
        /// Represents the string to be used when disabling a system job
        /// </summary>
        ActJobDisabled = 206,

        /// <summary>
        /// Represents the string to be used when deleting a system job
        /// </summary>
        ActJobDeleted = 207,

        /// <summary>
        /// Represents the string to be used when saving a system job
        /// </summary>
        ActJobSaved = 208,

        /// <summary>
        /// Represents the string to be used when creating a new Question Category
        /// </summary>
        ActNewQuestionCategory = 209,

        /// <summary>
        /// Represents the string to be used when updating a Question Category
        /// </summary>
        ActEditQuestionCategory = 210,

        /// <summary>
        /// Represents the string to be used when deleting a Question Category
        /// </summary>
        ActDeleteQuestionCategory = 211,

        /// <summary>
        /// Represents the string to be used when updating an X509 certificate
        /// </summary>
        ActEditX509Certificate = 213,

        /// <summary>
        /// Represents the string to be used when removing an X509 certificate
        /// </summary>
        ActRemoveX509Certificate = 214,

        /// <summary>
        /// Represents the string to be used when the qualification period is edited
        /// </summary>
        ActEditQualificationPeriod = 215,

        /// <summary>
        /// Represents the string to be used when creating a new library tag
        /// </summary>
        ActNewLibraryTag = 216,

        /// <summary>
        /// Represents the string to be used when editing a library tag
        /// </summary>
        ActEditLibraryTag = 217,

        /// <summary>
        /// Represents the string to be used when deleting a library tag
        /// </summary>
        ActDeleteLibraryTag = 218,

        /// <summary>
        /// Represents the string to be used when creating a new user directory unit
        /// </summary>
        ActNewOrganisationUnit = 219,

        /// <summary>
        /// Represents the string to be used when editing a user directory unit
        /// </summary>
        ActEditOrganisationUnit = 220,

        /// <summary>
        /// Represents the string to be used when deleting a user directory unit
        /// </summary>
        ActDeleteOrganisationUnit = 221,

        /// <summary>
        /// Represents the string to be used when importing user directory units
        /// </summary>
        ActImportOrganisationUnit = 222,

        /// <summary>
        /// Represents the string to be used when exporting user directory units
        /// </summary>
        ActExportOrganisationUnit = 223,

        /// <summary>
        /// Represents the string to be used when importing user to target group assignments
        /// </summary>
        ActImportUserTargetGroups = 224,

        /// <summary>
        /// Represents the string to be used when deleting a self-registration link
        /// </summary>
        ActDeleteSelfRegistrationLink = 225,

        /// <summary>
        /// Represents the string to be used when creating a self-registration link
        /// </summary>
        ActNewSelfRegistrationLink = 226,

        /// <summary>
        /// Represents the string to be used when editing a self-registration link
        /// </summary>
        ActEditSelfRegistrationLink = 227,

        /// <summary>
        /// Represents the string to be used when activating a self-registration
        /// </summary>
        ActActivateSelfRegistration = 228,

        /// <summary>
        /// Represents the string to be used when declining a self-registration
        /// </summary>
        ActDeclineSelfRegistration = 229,

        // Hotels, Locations, Rooms, Medias, Maintopics
        ActNewHotel = 230,
        /// <summary>
        /// This block runs without gaps from 230 through 259, including the self-registration and
        /// protocol-type actions that follow the hotel, location, room, media and main-focus
        /// actions.
        /// </summary>
        ActEditHotel = 231,
        ActDeleteHotel = 232,
        ActAssignHotelToTraining = 233,
        ActRemoveHotelFromTraining = 234,
        ActNewLocation = 235,
        ActEditLocation = 236,
        ActDeleteLocation = 237,
        ActAssignLocationToTraining = 238,
        ActRemoveLocationFromTraining = 239,
        ActNewRoom = 240,
        ActEditRoom = 241,
        ActDeleteRoom = 242,
        ActAssignRoomToTraining = 243,
        ActRemoveRoomFromTraining = 244,
        ActMoveRoomToAnotherLocation = 245,
        ActNewMedia = 246,
        ActEditMedia = 247,
        ActDeleteMedia = 248,
        ActAssignMediaToTraining = 249,
        ActRemoveMediaFromTraining = 250,
        ActNewMainFocus = 251,
        ActEditMainFocus = 252,
        ActDeleteMainFocus = 253,
        ActAssignMainFocus = 254,
        ActRemoveMainFocus = 255,
        ActDeleteSelfRegistration = 256,
        ActNewProtocolType = 257,
        ActEditProtocolType = 258,
        ActDeleteUnassignedProtocolTypes = 259,

        // TrainingAgendas
        ActNewTrainingAgendaSubject = 260,
        /// <summary>
        /// Numbering continues without gaps from 260 through 299. The TrainingAgendas heading only
        /// describes 260–271; the mail template, rating category, training state and topic area
        /// actions follow in the same run.
        /// </summary>
        ActEditTrainingAgendaSubject = 261,
        ActDeleteTrainingAgendaSubject = 262,
        ActNewTrainingAgendaContent = 263,
        ActEditTrainingAgendaContent = 264,
        ActDeleteTrainingAgendaContent = 265,
        ActNewTrainingAgendaLearningTarget = 266,
        ActEditTrainingAgendaLearningTarget = 267,
        ActDeleteTrainingAgendaLearningTarget = 268,
        ActNewTrainingAgendaSkill = 269,
        ActEditTrainingAgendaSkill = 270,
        ActDeleteTrainingAgendaSkill = 271,
        /// <summary>
        /// The members from here on are not agenda-related, even though they fall under the
        /// TrainingAgendas heading.
        /// </summary>
        ActEditMailTemplate = 272,
        ActDeleteMailTemplate = 273,
        ActResetTrainingFeedback = 274,
        ActNewTargetGroupAssignmentRule = 275,
        ActEditTargetGroupAssignmentRule = 276,
        ActDeleteTargetGroupAssignmentRule = 277,
        ActNewRatingCategory = 278,
        ActEditRatingCategory = 279,
        ActDeleteRatingCategory = 280,
        ActPublishTraining = 281,
        ActUnpublishTraining = 282,
        ActArchiveTraining = 283,
        ActUnarchiveTraining = 284,
        ActCloseTraining = 285,
        ActCancelTraining = 286,
        ActAssignHotelToUser = 287,
        ActUnassignHotelFromUser = 288,
        ActUploadImageFile = 289,
        ActMoveImageFile = 290,
        ActDeleteImageFile = 291,
        ActNewTrainingAgendaEntry = 292,
        ActEditTrainingAgendaEntry = 293,
        ActDeleteTrainingAgendaEntry = 294,
        ActReorderRatingCategory = 295,
        ActNewTopicArea = 296,
        ActEditTopicArea = 297,
        ActDeleteTopicArea = 298,
        ActReorderTopicArea = 299,
        /// <summary>
        /// The value is explicit, so its position in the list has no effect. default(EnumAction) is
        /// 0, which matches no named member, so an unassigned field is neither this nor any other
        /// action.
        /// </summary>
        ActUndefined = -1,
        ActArchiveTrainingTitle = 300,
        /// <summary>
        /// Values are not in source order from here on. 301–303 appear further down, and 309
        /// follows 310.
        /// </summary>
        ActAssignTutorToItem = 304,
        ActRemoveTutorFromItem = 305,
        ActSystemSqlLogging = 306,
        ActUnarchiveTrainingTitle = 307,
        /// <summary>
        /// These three fill the gap left between 300 and 304 above.
        /// </summary>
        ActApproveItemBookingRequest = 301,
        ActDenyItemBookingRequest = 302,
        ActRemoveItemBookingRequest = 303,
        ActCancelItemBookingRequest = 308,
        ActDeleteQualification = 310,
        ActRestorePreDeletedStatuses = 309,
        ActImportTargetGroupAssignmentRule = 311,
        ActDeleteVideo = 312,
        ActImportVideo = 313,
        ActEditVideo = 314,
        ActSetRecertificationDate = 315,
        ActUserBlockedManyAttempts = 316,
        ActMailTemplateAssignedToQualification = 317,
        ActMailTemplateRemovedFromQualification = 318,
        ActNotificationDateSetForQualificationMailTemplate = 319,
        ActEditAdminTargetGroupAssignmentOptions = 320,
        ActActivateSelfRegistrationByUser = 321,
        ActSetEduOfferModuleAssignmentMode = 322,
        /// <summary>
        /// This is the highest value; 134–199 are unused. C# accepts duplicate enum values without
        /// error, and ActExchangerImported = 212 sits out of order above, so check for collisions
        /// by value rather than by position before adding a member.
        /// </summary>
        BizLogicAction = 323,
    }

    /// <summary>
    /// Values are implicit, 0 to 15 in declaration order, so reordering members changes every
    /// number already passed to COM clients or persisted elsewhere.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum FederalState
    {
        /// <summary>
        /// Identifiers cannot contain hyphens, so an underscore stands in for one. ToString()
        /// returns "Baden_Württemberg" with the underscore.
        /// </summary>
        Baden_Württemberg,
        Bayern,
        Berlin,
        Brandenburg,
        Bremen,
        Hamburg,
        Hessen,
        Mecklenburg_Vorpommern,
        Niedersachsen,
        Nordrhein_Westfalen,
        Rheinland_Pfalz,
        Saarland,
        Sachsen,
        Sachsen_Anhalt,
        Schleswig_Holstein,
        Thüringen
    }

    /// <summary>
    /// Implicit values: Fixed_Holiday is 0 and Movable_Holiday is 1, so default(HolidayType) is
    /// Fixed_Holiday.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum HolidayType
    {
        Fixed_Holiday,
        Movable_Holiday
    }
}
