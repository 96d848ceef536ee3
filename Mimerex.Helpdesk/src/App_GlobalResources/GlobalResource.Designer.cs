namespace Resources {
    /// <summary>
    ///   Třída pro vyhledávání přeložených zpráv atd.
    /// </summary>
    // Tato třída byla vygenerována automaticky pomocí programu StronglyTypedResourceBuilder.
    // Pro úpravu tohoto souboru proveďte příkaz ResGen nebo upravte projekt VS tak,
    // že nahrajete zmíněný soubor ResX a znovu spustíte nástroj ResGen.
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Web.Application.StronglyTypedResourceProxyBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class GlobalResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal GlobalResource() {
        }
        
        /// <summary>
        ///   Vrací instanci ResourceManager používanou touto třídou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resources.GlobalResource", global::System.Reflection.Assembly.Load("App_GlobalResources"));
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Přepisuje vlastnost aktuálního vlákna CurrentUICulture pro všechna
        ///   vyhledání zdrojů s využitím této třídy silného typu.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Account {
            get {
                return ResourceManager.GetString("Account", resourceCulture);
            }
        }
        
        internal static string AdditionalInfoInReplyToEmail {
            get {
                return ResourceManager.GetString("AdditionalInfoInReplyToEmail", resourceCulture);
            }
        }
        
        internal static string ApprovalHasExpiredDot {
            get {
                return ResourceManager.GetString("ApprovalHasExpiredDot", resourceCulture);
            }
        }
        
        internal static string ApprovalItemHasFinishedDot {
            get {
                return ResourceManager.GetString("ApprovalItemHasFinishedDot", resourceCulture);
            }
        }
        
        internal static string ApprovalOfRequestExpiredDot {
            get {
                return ResourceManager.GetString("ApprovalOfRequestExpiredDot", resourceCulture);
            }
        }
        
        internal static string ApprovalOfRequestWasCanceledDot {
            get {
                return ResourceManager.GetString("ApprovalOfRequestWasCanceledDot", resourceCulture);
            }
        }
        
        internal static string ApprovalWasCanceledDot {
            get {
                return ResourceManager.GetString("ApprovalWasCanceledDot", resourceCulture);
            }
        }
        
        internal static string Attachments {
            get {
                return ResourceManager.GetString("Attachments", resourceCulture);
            }
        }
        
        internal static string BrApproveTheRequestUntilParamDotTheRequestIsGoingToBeAutomaticalyRejectedAfterTheDeadlineDot {
            get {
                return ResourceManager.GetString("BrApproveTheRequestUntilParamDotTheRequestIsGoingToBeAutomaticalyRejectedAfterTheDeadlin" +
                        "eDot", resourceCulture);
            }
        }
        
        internal static string BrAttachmentsColonParam {
            get {
                return ResourceManager.GetString("BrAttachmentsColonParam", resourceCulture);
            }
        }
        
        internal static string BrBrCommentColonBr {
            get {
                return ResourceManager.GetString("BrBrCommentColonBr", resourceCulture);
            }
        }
        
        internal static string BrBrCommentColonBrParam {
            get {
                return ResourceManager.GetString("BrBrCommentColonBrParam", resourceCulture);
            }
        }
        
        internal static string BrBrFinalReportColonBrBrBr {
            get {
                return ResourceManager.GetString("BrBrFinalReportColonBrBrBr", resourceCulture);
            }
        }
        
        internal static string BrBrFinalReportColonBrParamBrBr {
            get {
                return ResourceManager.GetString("BrBrFinalReportColonBrParamBrBr", resourceCulture);
            }
        }
        
        internal static string BrBrMessageColonBr {
            get {
                return ResourceManager.GetString("BrBrMessageColonBr", resourceCulture);
            }
        }
        
        internal static string BrBrMessageColonBrBrBr {
            get {
                return ResourceManager.GetString("BrBrMessageColonBrBrBr", resourceCulture);
            }
        }
        
        internal static string BrBrMessageColonBrParam {
            get {
                return ResourceManager.GetString("BrBrMessageColonBrParam", resourceCulture);
            }
        }
        
        internal static string BrBrMessageColonBrParamBrBr {
            get {
                return ResourceManager.GetString("BrBrMessageColonBrParamBrBr", resourceCulture);
            }
        }
        
        internal static string BrBrReasonColonBrBrBr {
            get {
                return ResourceManager.GetString("BrBrReasonColonBrBrBr", resourceCulture);
            }
        }
        
        internal static string BrBrReasonColonBrParamBrBr {
            get {
                return ResourceManager.GetString("BrBrReasonColonBrParamBrBr", resourceCulture);
            }
        }
        
        internal static string BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonParamAttachmentsColonParamBrBrParamBrBr1 {
            get {
                return ResourceManager.GetString("BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonPa" +
                        "ramAttachmentsColonParamBrBrParamBrBr1", resourceCulture);
            }
        }
        
        internal static string BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonParamBrBrParamBrBr {
            get {
                return ResourceManager.GetString("BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonPara" +
                        "mBrBrParamBrBr", resourceCulture);
            }
        }
        
        internal static string BrThankYouForUsingOurServiceDotBrBrParamBr {
            get {
                return ResourceManager.GetString("BrThankYouForUsingOurServiceDotBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string BrThisMessageWasSentAutomaticallyDotDoNotReplyDotSourceMailboxIsNotConfiguredToReceiveMessageDot {
            get {
                return ResourceManager.GetString("BrThisMessageWasSentAutomaticallyDotDoNotReplyDotSourceMailboxIsNotConfiguredToReceiveMe" +
                        "ssageDot", resourceCulture);
            }
        }
        
        internal static string Building {
            get {
                return ResourceManager.GetString("Building", resourceCulture);
            }
        }
        
        internal static string Cc {
            get {
                return ResourceManager.GetString("Cc", resourceCulture);
            }
        }
        
        internal static string ChatWithRequester {
            get {
                return ResourceManager.GetString("ChatWithRequester", resourceCulture);
            }
        }
        
        internal static string ChatWithServiceTeam {
            get {
                return ResourceManager.GetString("ChatWithServiceTeam", resourceCulture);
            }
        }
        
        internal static string ChatWithSolver {
            get {
                return ResourceManager.GetString("ChatWithSolver", resourceCulture);
            }
        }
        
        internal static string Created {
            get {
                return ResourceManager.GetString("Created", resourceCulture);
            }
        }
        
        internal static string Deadline {
            get {
                return ResourceManager.GetString("Deadline", resourceCulture);
            }
        }
        
        internal static string DeadlineCanVary {
            get {
                return ResourceManager.GetString("DeadlineCanVary", resourceCulture);
            }
        }
        
        internal static string DeadlineExceeded {
            get {
                return ResourceManager.GetString("DeadlineExceeded", resourceCulture);
            }
        }
        
        internal static string DeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot {
            get {
                return ResourceManager.GetString("DeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot", resourceCulture);
            }
        }
        
        internal static string DeadlineOfYourRequestWasCanceledDot {
            get {
                return ResourceManager.GetString("DeadlineOfYourRequestWasCanceledDot", resourceCulture);
            }
        }
        
        internal static string DeadlineOfYourRequestWasChangedToParamDot {
            get {
                return ResourceManager.GetString("DeadlineOfYourRequestWasChangedToParamDot", resourceCulture);
            }
        }
        
        internal static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        
        internal static string DeviceNumber {
            get {
                return ResourceManager.GetString("DeviceNumber", resourceCulture);
            }
        }
        
        internal static string DiaryDoesNotContainAnyRecordsAddedRecentlyDotWriteRecordAboutWorkDoneIntoTheDiaryUsingNotesOrEnsureThatRequestIsSolvedDotBrBrParamBr {
            get {
                return ResourceManager.GetString("DiaryDoesNotContainAnyRecordsAddedRecentlyDotWriteRecordAboutWorkDoneIntoTheDiaryUsingNot" +
                        "esOrEnsureThatRequestIsSolvedDotBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string DiaryOfTheRequestParamSquareBracketPramaSquareBracketDoesNotContainAnyRecordsAddedRecentlyDotBrWriteRecordAboutWorkDoneIntoTheDiaryUsingNotesOrEnsureThatRequestIsSolvedDot {
            get {
                return ResourceManager.GetString("DiaryOfTheRequestParamSquareBracketPramaSquareBracketDoesNotContainAnyRecordsAddedRecen" +
                        "tlyDotBrWriteRecordAboutWorkDoneIntoTheDiaryUsingNotesOrEnsureThatRequestIsSolve" +
                        "dDot", resourceCulture);
            }
        }
        
        internal static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        internal static string FeedbackFillRequest {
            get {
                return ResourceManager.GetString("FeedbackFillRequest", resourceCulture);
            }
        }
        
        internal static string FeedbackSatisfied {
            get {
                return ResourceManager.GetString("FeedbackSatisfied", resourceCulture);
            }
        }
        
        internal static string FeedbackValue1 {
            get {
                return ResourceManager.GetString("FeedbackValue1", resourceCulture);
            }
        }
        
        internal static string FeedbackValue2 {
            get {
                return ResourceManager.GetString("FeedbackValue2", resourceCulture);
            }
        }
        
        internal static string FirstReactionDeadline {
            get {
                return ResourceManager.GetString("FirstReactionDeadline", resourceCulture);
            }
        }
        
        internal static string FirstReactionDeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot {
            get {
                return ResourceManager.GetString("FirstReactionDeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot", resourceCulture);
            }
        }
        
        internal static string FirstReactionExceeded {
            get {
                return ResourceManager.GetString("FirstReactionExceeded", resourceCulture);
            }
        }
        
        internal static string FollowingRequestsAreNotBeingSolvedColonBrBrParamBr {
            get {
                return ResourceManager.GetString("FollowingRequestsAreNotBeingSolvedColonBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string FollowingRequestsAwaitsYoursApprovalColonBrBrParamBr {
            get {
                return ResourceManager.GetString("FollowingRequestsAwaitsYoursApprovalColonBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string ForApproval {
            get {
                return ResourceManager.GetString("ForApproval", resourceCulture);
            }
        }
        
        internal static string ForMoreDetailsSeeColonBrParamHdTicketAspxParam {
            get {
                return ResourceManager.GetString("ForMoreDetailsSeeColonBrParamHdTicketAspxParam", resourceCulture);
            }
        }
        
        internal static string ForwardMessage {
            get {
                return ResourceManager.GetString("ForwardMessage", resourceCulture);
            }
        }
        
        internal static string From {
            get {
                return ResourceManager.GetString("From", resourceCulture);
            }
        }
        
        internal static string InternalTargetDeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot {
            get {
                return ResourceManager.GetString("InternalTargetDeadlineOfRequestParamSquareaBracketParamSquareBracketIsParamDot", resourceCulture);
            }
        }
        
        internal static string InternalTargetExceeded {
            get {
                return ResourceManager.GetString("InternalTargetExceeded", resourceCulture);
            }
        }
        
        internal static string MatterApprovedParamDot {
            get {
                return ResourceManager.GetString("MatterApprovedParamDot", resourceCulture);
            }
        }
        
        internal static string MatterRejectedParamDot {
            get {
                return ResourceManager.GetString("MatterRejectedParamDot", resourceCulture);
            }
        }
        
        internal static string MessageForApprover {
            get {
                return ResourceManager.GetString("MessageForApprover", resourceCulture);
            }
        }
        
        internal static string Mobile {
            get {
                return ResourceManager.GetString("Mobile", resourceCulture);
            }
        }
        
        internal static string NotificationForInactiveTickets {
            get {
                return ResourceManager.GetString("NotificationForInactiveTickets", resourceCulture);
            }
        }
        
        internal static string NotificationToTheFirstEactionDeadlinesOfTheFollowingRequestsColonBrBrParamBr {
            get {
                return ResourceManager.GetString("NotificationToTheFirstEactionDeadlinesOfTheFollowingRequestsColonBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string NotificationToTheInternalTargetDeadlinesOfTheFollowingRequestsColonBrBrParamBr {
            get {
                return ResourceManager.GetString("NotificationToTheInternalTargetDeadlinesOfTheFollowingRequestsColonBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string NotificationToTheTermsOfSolvingTheFollowingRequestsColonBrBrParamBr {
            get {
                return ResourceManager.GetString("NotificationToTheTermsOfSolvingTheFollowingRequestsColonBrBrParamBr", resourceCulture);
            }
        }
        
        internal static string NotifySolverOnParentTicketWhenChildHdTicketBlockedResolved {
            get {
                return ResourceManager.GetString("NotifySolverOnParentTicketWhenChildHdTicketBlockedResolved", resourceCulture);
            }
        }
        
        internal static string NotifySolverOnParentTicketWhenChildHdTicketSubordinateResolved {
            get {
                return ResourceManager.GetString("NotifySolverOnParentTicketWhenChildHdTicketSubordinateResolved", resourceCulture);
            }
        }
        
        internal static string OpenNewsInWebBrowser {
            get {
                return ResourceManager.GetString("OpenNewsInWebBrowser", resourceCulture);
            }
        }
        
        internal static string OriginalMessage {
            get {
                return ResourceManager.GetString("OriginalMessage", resourceCulture);
            }
        }
        
        internal static string ParamParam {
            get {
                return ResourceManager.GetString("ParamParam", resourceCulture);
            }
        }
        
        internal static string ParamSquareBracketParamSquareBracket {
            get {
                return ResourceManager.GetString("ParamSquareBracketParamSquareBracket", resourceCulture);
            }
        }
        
        internal static string Phone {
            get {
                return ResourceManager.GetString("Phone", resourceCulture);
            }
        }
        
        internal static string PhoneColonParamBr {
            get {
                return ResourceManager.GetString("PhoneColonParamBr", resourceCulture);
            }
        }
        
        internal static string Priority {
            get {
                return ResourceManager.GetString("Priority", resourceCulture);
            }
        }
        
        internal static string Relations {
            get {
                return ResourceManager.GetString("Relations", resourceCulture);
            }
        }
        
        internal static string RemainingTimeUntilDeadline {
            get {
                return ResourceManager.GetString("RemainingTimeUntilDeadline", resourceCulture);
            }
        }
        
        internal static string RemainingTimeUntilFirstReaction {
            get {
                return ResourceManager.GetString("RemainingTimeUntilFirstReaction", resourceCulture);
            }
        }
        
        internal static string RemainingTimeUntilInternalTarget {
            get {
                return ResourceManager.GetString("RemainingTimeUntilInternalTarget", resourceCulture);
            }
        }
        
        internal static string ReopenLimitLine {
            get {
                return ResourceManager.GetString("ReopenLimitLine", resourceCulture);
            }
        }
        
        internal static string ReopenNoLimitLine {
            get {
                return ResourceManager.GetString("ReopenNoLimitLine", resourceCulture);
            }
        }
        
        internal static string Reply {
            get {
                return ResourceManager.GetString("Reply", resourceCulture);
            }
        }
        
        internal static string ReplyReceivedNotification {
            get {
                return ResourceManager.GetString("ReplyReceivedNotification", resourceCulture);
            }
        }
        
        internal static string ReplyToRequester {
            get {
                return ResourceManager.GetString("ReplyToRequester", resourceCulture);
            }
        }
        
        internal static string RequestIsNotBeingSolve {
            get {
                return ResourceManager.GetString("RequestIsNotBeingSolve", resourceCulture);
            }
        }
        
        internal static string RequestNumber {
            get {
                return ResourceManager.GetString("RequestNumber", resourceCulture);
            }
        }
        
        internal static string Requestor {
            get {
                return ResourceManager.GetString("Requestor", resourceCulture);
            }
        }
        
        internal static string RequestPage {
            get {
                return ResourceManager.GetString("RequestPage", resourceCulture);
            }
        }
        
        internal static string RequestParamSquareaBracketParamSquareBracketAwaitsYourApprovalDot {
            get {
                return ResourceManager.GetString("RequestParamSquareaBracketParamSquareBracketAwaitsYourApprovalDot", resourceCulture);
            }
        }
        
        internal static string RequestParamSquareBracketParamSquareBracketIsNotBeingSolvedDot {
            get {
                return ResourceManager.GetString("RequestParamSquareBracketParamSquareBracketIsNotBeingSolvedDot", resourceCulture);
            }
        }
        
        internal static string RequestWasAcceptedDot {
            get {
                return ResourceManager.GetString("RequestWasAcceptedDot", resourceCulture);
            }
        }
        
        internal static string RequestWasRejectedDot {
            get {
                return ResourceManager.GetString("RequestWasRejectedDot", resourceCulture);
            }
        }
        
        internal static string Room {
            get {
                return ResourceManager.GetString("Room", resourceCulture);
            }
        }
        
        internal static string SendCheckSettingsAlertMessage {
            get {
                return ResourceManager.GetString("SendCheckSettingsAlertMessage", resourceCulture);
            }
        }
        
        internal static string SendCheckSettingsAlertSubject {
            get {
                return ResourceManager.GetString("SendCheckSettingsAlertSubject", resourceCulture);
            }
        }
        
        internal static string SendSummaryAlertDeadlineSubject {
            get {
                return ResourceManager.GetString("SendSummaryAlertDeadlineSubject", resourceCulture);
            }
        }
        
        internal static string SendSummaryAlertFirstReactionSubject {
            get {
                return ResourceManager.GetString("SendSummaryAlertFirstReactionSubject", resourceCulture);
            }
        }
        
        internal static string SendSummaryAlertInternalTargetDeadlineSubject {
            get {
                return ResourceManager.GetString("SendSummaryAlertInternalTargetDeadlineSubject", resourceCulture);
            }
        }
        
        internal static string SendSummaryAlertNotSolvedSubject {
            get {
                return ResourceManager.GetString("SendSummaryAlertNotSolvedSubject", resourceCulture);
            }
        }
        
        internal static string Sent {
            get {
                return ResourceManager.GetString("Sent", resourceCulture);
            }
        }
        
        internal static string Service {
            get {
                return ResourceManager.GetString("Service", resourceCulture);
            }
        }
        
        internal static string SLA {
            get {
                return ResourceManager.GetString("SLA", resourceCulture);
            }
        }
        
        internal static string Solver {
            get {
                return ResourceManager.GetString("Solver", resourceCulture);
            }
        }
        
        internal static string SolverGroup {
            get {
                return ResourceManager.GetString("SolverGroup", resourceCulture);
            }
        }
        
        internal static string SolvingOfYourRequestParamSquareaBracketParamSquareBracketWasSuspendedBecauseWeAreWaitingForYourAnswerDotBrWeWillContinueAfterYouRespondToOurLastMessageDot {
            get {
                return ResourceManager.GetString("SolvingOfYourRequestParamSquareaBracketParamSquareBracketWasSuspendedBecauseWeAreWaitingF" +
                        "orYourAnswerDotBrWeWillContinueAfterYouRespondToOurLastMessageDot", resourceCulture);
            }
        }
        
        internal static string StatusAndProgressCanBeObservedOnRequestPage {
            get {
                return ResourceManager.GetString("StatusAndProgressCanBeObservedOnRequestPage", resourceCulture);
            }
        }
        
        internal static string Subject {
            get {
                return ResourceManager.GetString("Subject", resourceCulture);
            }
        }
        
        internal static string SubjectMail {
            get {
                return ResourceManager.GetString("SubjectMail", resourceCulture);
            }
        }
        
        internal static string SubscribeLink {
            get {
                return ResourceManager.GetString("SubscribeLink", resourceCulture);
            }
        }
        
        internal static string SubscribeMessageWasSent {
            get {
                return ResourceManager.GetString("SubscribeMessageWasSent", resourceCulture);
            }
        }
        
        internal static string SubscribeTicketDeadlineWasCancelled {
            get {
                return ResourceManager.GetString("SubscribeTicketDeadlineWasCancelled", resourceCulture);
            }
        }
        
        internal static string SubscribeTicketDeadlineWasChanged {
            get {
                return ResourceManager.GetString("SubscribeTicketDeadlineWasChanged", resourceCulture);
            }
        }
        
        internal static string SubscribeTicketWasOpened {
            get {
                return ResourceManager.GetString("SubscribeTicketWasOpened", resourceCulture);
            }
        }
        
        internal static string SubscribeTicketWasResolved {
            get {
                return ResourceManager.GetString("SubscribeTicketWasResolved", resourceCulture);
            }
        }
        
        internal static string SubscribeWhyAmIGettingThis {
            get {
                return ResourceManager.GetString("SubscribeWhyAmIGettingThis", resourceCulture);
            }
        }
        
        internal static string TheNewRequestWasReceived {
            get {
                return ResourceManager.GetString("TheNewRequestWasReceived", resourceCulture);
            }
        }
        
        internal static string ThePreviousSolverGroupWasParamDot {
            get {
                return ResourceManager.GetString("ThePreviousSolverGroupWasParamDot", resourceCulture);
            }
        }
        
        internal static string ThePreviousSolverWasParamDot {
            get {
                return ResourceManager.GetString("ThePreviousSolverWasParamDot", resourceCulture);
            }
        }
        
        internal static string TheRequestetDeadlineIsParamDot {
            get {
                return ResourceManager.GetString("TheRequestetDeadlineIsParamDot", resourceCulture);
            }
        }
        
        internal static string TheRequestetFirstReactionIsParamDot {
            get {
                return ResourceManager.GetString("TheRequestetFirstReactionIsParamDot", resourceCulture);
            }
        }
        
        internal static string TheRequestWasMovedToTheServiceParamDot {
            get {
                return ResourceManager.GetString("TheRequestWasMovedToTheServiceParamDot", resourceCulture);
            }
        }
        
        internal static string TheRequestWasOpenedByApplicantDot {
            get {
                return ResourceManager.GetString("TheRequestWasOpenedByApplicantDot", resourceCulture);
            }
        }
        
        internal static string TheRequestWasOpenedSolverIsOutOfOffice {
            get {
                return ResourceManager.GetString("TheRequestWasOpenedSolverIsOutOfOffice", resourceCulture);
            }
        }
        
        internal static string TheRequestWasPassedToAnotherSolverGroup {
            get {
                return ResourceManager.GetString("TheRequestWasPassedToAnotherSolverGroup", resourceCulture);
            }
        }
        
        internal static string TheRequestWasPassedToSolverGroup {
            get {
                return ResourceManager.GetString("TheRequestWasPassedToSolverGroup", resourceCulture);
            }
        }
        
        internal static string TheRequestWasPassedToSomeoneElseDot {
            get {
                return ResourceManager.GetString("TheRequestWasPassedToSomeoneElseDot", resourceCulture);
            }
        }
        
        internal static string TheRequestWasPassedToYouDot {
            get {
                return ResourceManager.GetString("TheRequestWasPassedToYouDot", resourceCulture);
            }
        }
        
        internal static string TheRequestWasReturnedToOperatorDot {
            get {
                return ResourceManager.GetString("TheRequestWasReturnedToOperatorDot", resourceCulture);
            }
        }
        
        internal static string TheRequestWillBeSolvedUntilParamDot {
            get {
                return ResourceManager.GetString("TheRequestWillBeSolvedUntilParamDot", resourceCulture);
            }
        }
        
        internal static string TicketCanNotBeOpenedNoNewTicket {
            get {
                return ResourceManager.GetString("TicketCanNotBeOpenedNoNewTicket", resourceCulture);
            }
        }
        
        internal static string TicketCanNotBeOpenedWithNewTicket {
            get {
                return ResourceManager.GetString("TicketCanNotBeOpenedWithNewTicket", resourceCulture);
            }
        }
        
        internal static string To {
            get {
                return ResourceManager.GetString("To", resourceCulture);
            }
        }
        
        internal static string WeWillInformYouNoLaterDot {
            get {
                return ResourceManager.GetString("WeWillInformYouNoLaterDot", resourceCulture);
            }
        }
        
        internal static string WeWillKeepYouInformedDot {
            get {
                return ResourceManager.GetString("WeWillKeepYouInformedDot", resourceCulture);
            }
        }
        
        internal static string WithoutSolver {
            get {
                return ResourceManager.GetString("WithoutSolver", resourceCulture);
            }
        }
        
        internal static string YouHaveGotNewRequestToApproveDot {
            get {
                return ResourceManager.GetString("YouHaveGotNewRequestToApproveDot", resourceCulture);
            }
        }
        
        internal static string YourRequestWasOpenDot {
            get {
                return ResourceManager.GetString("YourRequestWasOpenDot", resourceCulture);
            }
        }
        
        internal static string YourRequestWasRecordedDotTheRequestIdIsParamDot {
            get {
                return ResourceManager.GetString("YourRequestWasRecordedDotTheRequestIdIsParamDot", resourceCulture);
            }
        }
        
        internal static string YourRequestWasRejectedBecauseYouAreNotPermittedToUseThisServiceDotBrBr {
            get {
                return ResourceManager.GetString("YourRequestWasRejectedBecauseYouAreNotPermittedToUseThisServiceDotBrBr", resourceCulture);
            }
        }
        
        internal static string YourRequestWasResolvedDot {
            get {
                return ResourceManager.GetString("YourRequestWasResolvedDot", resourceCulture);
            }
        }
        
        internal static string YourRequestWillBeSolvedUntilParamDot {
            get {
                return ResourceManager.GetString("YourRequestWillBeSolvedUntilParamDot", resourceCulture);
            }
        }
    }
}
