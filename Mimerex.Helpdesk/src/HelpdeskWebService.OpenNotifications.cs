/*
 * Builds and queues helpdesk notification e-mails: deadline changes to ticket subscribers, a
 * ticket being opened (to solvers, request users and subscribers), and rejection replies to
 * senders a section does not accept. Each web method authenticates the request, calls
 * Database.CheckVersion, and returns without sending anything when Mail.GetSmtpClient yields null.
 * Recipient rows come from TableDatasetRow queries. For each recipient the culture is set, then a
 * named custom template is tried through NotificationHelper, and when none is used a built-in
 * plain-text and HTML body is assembled from resource strings and ticket tables. All messages are
 * built first, keyed by recipient address where several rows are processed, and only then handed
 * to Email.Queue at low priority. NotifyOnHdTicketUserOpen and NotifyOnHdTicketSolverOpen call
 * NotifySubscribersOnHdTicketOpen, so one ticket opening can produce several batches of mail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web.Services;

using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.ExternService.WebService;
using Mimerex.Global;

using Mimerex.Context;
using Mimerex.Context.DB;
using Resources;
using Mimerex.Helpdesk.Infrastructure;
using Database = Mimerex.Helpdesk.Infrastructure.Database;

namespace Mimerex.Helpdesk
{
	/// <summary>
	/// Summary description for HelpdeskWebService.
	/// </summary>
	public partial class HelpdeskWebService : System.Web.Services.WebService, ISDWebService
    {

		#region NotificationMethods

		/// <summary>
		/// Sends each subscriber of the act's ticket a notice that its deadline changed or was
		/// removed. A newDeadline equal to DateTime.MinValue selects the removal wording in both
		/// the plain-text and the HTML body. A null message or htmlMessage is replaced by an empty
		/// string where it is passed to the template and to the plain text.
		/// </summary>
		[WebMethod]
		public void NotifySubscribersOnHdTicketDeadlineChanged(
			int actId,
			DateTime newDeadline,
			string message,
			string htmlMessage)
		{
			AuthenticateRequest();

            Database.CheckVersion();

			//check, if mail protocol was specified
			if (Mail.GetSmtpClient() == null)
			{
				// Without a configured SMTP client the method ends silently: no exception is
				// thrown and nothing is queued, so the caller sees the same result as for a ticket
				// without subscribers.
				return;
			}
			bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

			DataSet mailDataSet = new DataSet();
			// The dataset holds the row of the starting act for actId, not necessarily actId
			// itself. Rows[0] requires that act to exist; an empty table makes DataRowCollection
			// throw IndexOutOfRangeException.
			TableDatasetRow.Act_DataSetFill(mailDataSet, "Act", Act.GetStartingAct(actId));
			DataRow actRow = mailDataSet.Tables["Act"].Rows[0];

			DataTable subscribersTable = TableDatasetRow.GetSubscribersTable(actId);

			// Keyed by recipient address: the first row that yields a given address builds its
			// message, and later rows with the same address are skipped. Keys use the default
			// ordinal string comparison, so addresses that differ only in letter case count as
			// different recipients.
			Dictionary<string, Rebex.Mail.MailMessage> messagesList = new Dictionary<string, Rebex.Mail.MailMessage>();

			Rebex.Mime.Headers.MailAddress tempAddress;
			// Fallback language index for rows without a locale. It is computed once, before the
			// loop.
			int defaultLanguageIndex = LangIndex(null);
			foreach (DataRow row in subscribersTable.Rows)
			{
				// The culture is set for every row before any resource text for that recipient is
				// formatted. The returned id chooses the template language passed to
				// CustomNotification.
				int localeId = SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageIndex);

				Rebex.Mail.MailMessage mail = new Rebex.Mail.MailMessage();

				// set [From] header
				// skip if address is invalid
				if ((tempAddress = Mail.TryMailAddress(row["sHdSectionEmail"].ToString(), null)) != null)
				{
					// An invalid section address leaves From unset; the recipient is still
					// processed.
					mail.From = tempAddress;
				}

				// set [To] header
				// skip if address is invalid
				tempAddress = Mail.TryMailAddress(row["sUserEmail"].ToString(), row["sUser"].ToString());
				// if duplicate email address exists in recepients, exit from filling of this mail (don't send it)
				if ((tempAddress != null) && ( ! messagesList.ContainsKey(tempAddress.Address) ))
				{
					mail.To.Add(tempAddress);

					string plainMsg = "";
					string htmlBody = "";
					string htmlMsg = "";
					string subject = "";
					// The two links differ only in their last argument. The one built with false
					// goes into the HTML footer, and the one built with true goes into the
					// plain-text footer.
					string cancelSubscribeLink = NotificationHelper.CreateCancelNotificationsLink(
						Convert.ToInt32(row["iPersonId"]),
						Convert.ToInt32(row["iHdTicketId"]),
						false);
					string cancelAllNotifsLink = NotificationHelper.CreateCancelNotificationsLink(
						Convert.ToInt32(row["iPersonId"]),
						Convert.ToInt32(row["iHdTicketId"]),
						true);
					List<LinkedResourceAttachment> clientAttachedImages = new List<LinkedResourceAttachment>();
					bool hasSatisfactionFeedback, htmlNotificationsEnabled;
					// When this returns true, the template's subject and bodies are used, with
					// only the opt-out footer appended. When it returns false, the built-in
					// wording in the else branch is assembled instead. The feedback flags it
					// outputs are ignored here, and no image ids are passed.
					if (NotificationHelper.CustomNotification(
						actRow,
						localeId,
						"NotifyUserOnHdTicketDeadlineChanged",
						message ?? "",
						htmlMessage ?? "",
						out subject,
						out plainMsg,
						out htmlMsg,
						out hasSatisfactionFeedback,
						out htmlNotificationsEnabled, null, null))
					{
						mail.Subject = subject;
						// Remove(n) keeps the first n characters, so a subject longer than
						// SUBJECT_MAX_LENGHT is cut to exactly that length and a shorter one is
						// left unchanged. A subject one character over the limit loses only its
						// last character.
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						plainMsg += "\n\n" + string.Format(Resources.GlobalResource.SubscribeWhyAmIGettingThis, cancelAllNotifsLink);

						htmlMsg += "<br /><hr noshade class=\"quoted_message_line\">"
								   + "<i>" + string.Format(Resources.GlobalResource.SubscribeWhyAmIGettingThis, cancelSubscribeLink)
								   + "</i>";
						// EncodeEmbeddedPictures gets the finished HTML, footer included, and
						// fills clientAttachedImages, which AddContentToEmail receives next.
						htmlMsg = Act.EncodeEmbeddedPictures(ref htmlMsg, ref clientAttachedImages);
						htmlMsg += Mail.GetHtmlEnd();

						// With HTML notifications off, an empty string is passed in place of the
						// HTML part.
						Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlMsg : string.Empty, clientAttachedImages, null);
					}
					else
					{
						//set [Subject] header
						mail.Subject = string.Format(
							Resources.GlobalResource.ParamParam,
							row["sHdTicketMessageTag"].ToString(),
							row["sHdTicket"]);
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						// DateTime.MinValue marks a removed deadline. Any other value goes through
						// UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone for the row's person
						// before it is printed.
						if (newDeadline == DateTime.MinValue)
						{
							plainMsg += string.Format(
								Resources.GlobalResource.SubscribeTicketDeadlineWasCancelled,
								Act.GetHdTicketTag(row));
						}
						else
						{
							plainMsg += string.Format(
								Resources.GlobalResource.SubscribeTicketDeadlineWasChanged,
								Act.GetHdTicketTag(row),
								UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(newDeadline, row["iPersonId"] as int?, true, false));
						}

						plainMsg += string.Format(
							Resources.GlobalResource.BrBrMessageColonBrParamBrBr,
							message ?? "");

						// The plain-text table lists only the fields named in the section's
						// sHdSectionUserShowFields, whereas the HTML table below is built with
						// TicketField.AllFields.
						plainMsg += TableDatasetRow.GetHdTicketTable(
							Convert.ToInt32(row["iHdTicketId"]),
							TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString()),
							(int)row["iPersonId"],
							true,
							false, null);

						plainMsg += string.Format(
							Resources.GlobalResource.SubscribeWhyAmIGettingThis,
							cancelAllNotifsLink);


						htmlBody = Mail.GetClearHtmlHead();
						if (newDeadline == DateTime.MinValue)
						{
							htmlBody += Mail.GetHtmlFriendly(string.Format(Resources.GlobalResource.SubscribeTicketDeadlineWasCancelled, Act.GetHdTicketTag(row)));
						}
						else
						{
							htmlBody += Mail.GetHtmlFriendly(string.Format(Resources.GlobalResource.SubscribeTicketDeadlineWasChanged,
								Act.GetHdTicketTag(row),
								UTCDatetime.ConvertUtcToLocalWithOptionalTimeZone(newDeadline, row["iPersonId"] as int?, true, false)));
						}

						htmlBody += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Resources.GlobalResource.BrBrMessageColonBr) + "</span>";
						// The message content is added to the body here. The image list is passed
						// by ref so pictures found in the message join the attachment list.
						htmlBody = Act.insertHtmlIncludingPictures(htmlBody, htmlMessage, message ?? "", actId, ref clientAttachedImages, true);
						htmlBody += TableDatasetRow.GetHtmlTicketTable(
							Convert.ToInt32(row["iHdTicketId"]),
							TableDatasetRow.TicketField.AllFields,
							(int)row["iPersonId"],
							true,
							false);

						htmlBody +=
							"<br /><hr noshade class=\"quoted_message_line\">"
							+ "<i>";
						htmlBody += string.Format(
							Resources.GlobalResource.SubscribeWhyAmIGettingThis,
							cancelSubscribeLink);
						htmlBody +=
							"</i><br /><br /></td></tr></table></body></html>";
						// Turns CRLF pairs left in resource strings and tables into line breaks.
						// It runs last so that it covers every piece appended above. A bare CR or
						// LF is not changed.
						htmlBody = htmlBody.Replace("\r\n", "<br />");

						//add html and plain-text
						Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlBody : string.Empty, clientAttachedImages, null);
					}

					//add message to recepient list
					messagesList.Add(tempAddress.Address, mail);
				}
			}

			//finally send out mails
			try
			{
				// Queuing starts only after every message is built, so an exception while
				// composing queues nothing for any subscriber.
				foreach (Rebex.Mail.MailMessage messageObject in messagesList.Values)
				{
					if (messageObject.To.Count > 0)
					{
						Email.Queue(messageObject, Email.MailQueuePriority.Low);
					}
				}
			}
			catch (Exception ex)
			{
				// Only the source is written to the console. The bare throw keeps the original
				// stack trace, and this code does not withdraw messages already queued.
				if (ex.Source != null)
					Console.WriteLine("IOException source: {0}", ex.Source);
				throw;
			}
		}

		/// <summary>
		/// Sends one message addressed to the rows flagged for notify-on-open, then notifies
		/// subscribers when sendToSubscribers is set. It also notifies the main solvers when the
		/// assigned solver is out of office.
		/// </summary>
		[WebMethod]
		public void NotifyOnHdTicketUserOpen(
			int actId,
			string message,
			string htmlMessage,
			bool sendToSubscribers)
		{
			AuthenticateRequest();

			// Stays false unless a solver exists and GetIsSolverOutOfOffice reports it. It alone
			// decides the final call to NotifyMainSolversOnHdTicketOpen.
			bool isOutOfOffice = false;

            Database.CheckVersion();

			// Check, if mail protocol was specified.
			if (Mail.GetSmtpClient() == null)
			{
				// Returning here also skips the subscriber and main-solver notifications at the
				// end of the method.
				return;
			}

			bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

			// Open operators solvers database ticket
			DataTable dt = TableDatasetRow.GetTicketSolverOrOperatorsTable(
				"bHdSectionPersonNotifySolverOnHdTicketOpen = 1", actId);

			DataSet mailDataSet = new DataSet();
			// Unlike the other methods in this region, this one loads actId itself rather than its
			// starting act.
			TableDatasetRow.Act_DataSetFill(mailDataSet, "Act", actId);
			DataRow actRow = mailDataSet.Tables["Act"].Rows[0];

			if (string.IsNullOrEmpty(htmlMessage))
			{
				// An empty htmlMessage is replaced by the act's stored HTML. That replacement is
				// also what NotifySubscribersOnHdTicketOpen and NotifyMainSolversOnHdTicketOpen
				// receive later.
				htmlMessage = Act.GetHTMLContent(actRow["ActHtml"].ToString());
			}

			// if solver exists, set email to from-to
			if (dt.Rows.Count > 0)
			{
				// A single message is built for the whole table. From, section id, solver id and
				// locale come from the first row alone.
				Rebex.Mail.MailMessage mail = new Rebex.Mail.MailMessage();

				DataRow row = dt.Rows[0];
				int? solverPersonId = row["liHdTicketSolverPersonId"] as int?;
				// A missing solver id becomes 0, and only a positive id counts as an existing
				// solver. For example, DBNull gives null through the as cast, then 0, and so
				// solverExist is false.
				int tmpSolverPersonId = solverPersonId ?? 0;
				int hdSectionId = (int)row["liHdTicketHdSectionId"];

				bool solverExist = tmpSolverPersonId > 0;

				// Set [From] header.
				Rebex.Mime.Headers.MailAddress senderAddress;
				if ((senderAddress = Mail.TryMailAddress(row["sHdSectionEmail"].ToString(), null)) != null)
				{
					mail.From = senderAddress;
				}

				int hdTicketId = (int)row["iHdTicketId"];

				// Get recipients
				bool isSelfNotice;
				// GetRecipients fills To from the table. The isSelfNotice flag it reports is later
				// passed, negated, to both ticket-table builders.
				Mail.GetRecipients(dt, senderAddress, ref mail, out isSelfNotice);

				// HTML messages support
				List<LinkedResourceAttachment> clientAttachedImages = new List<LinkedResourceAttachment>();

				if (mail.To.Count > 0)
				{
					int defaultLanguageIndex = LangIndex(null);

					int localeId;
					int recordId;
					// With a solver, the text follows the solver's locale and the tables are built
					// for the solver's person id. Without one, the section's default language and
					// the section id are used.
					if (solverExist)
					{
						localeId = SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageIndex);
						recordId = tmpSolverPersonId;
						isOutOfOffice = GetIsSolverOutOfOffice(tmpSolverPersonId);
					}
					else
					{
						localeId = SetCulture(row["DefaultLanguageId"] as int?, defaultLanguageIndex);
						recordId = hdSectionId;
					}

					// mail is passed by ref. A true result means the NotifySolverOnHdTicketOpen
					// template composed it, and false falls through to the built-in text.
					if ( ! NotificationHelper.ComposeCustomNotification(
					ref mail, "NotifySolverOnHdTicketOpen", htmlEnabled, message ?? "",
					htmlMessage ?? "", actRow, localeId))
					{
						string plainMsg;
						string plainTable = TableDatasetRow.GetHdTicketTable(hdTicketId,
							TableDatasetRow.TicketField.AllFields,
							recordId,
							solverExist,
							!isSelfNotice, null);

						string htmlTable = TableDatasetRow.GetHtmlTicketTable(
							hdTicketId,
							TableDatasetRow.TicketField.AllFields,
							recordId,
							solverExist,
							!isSelfNotice);

						//set [Subject] header
						mail.Subject = string.Format(Resources.GlobalResource.ParamParam,
							row["sHdTicketMessageTag"].ToString(),
							row["sHdTicket"]) + NotificationHelper.ExtendedSolversOrOperatorsSubject(hdTicketId);
						// ExtendedSolversOrOperatorsSubject is appended before truncation, so a
						// long tag and title can cut part or all of it off.
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						plainMsg = Resources.GlobalResource.TheRequestWasOpenedByApplicantDot;

						// A null message formats as empty text, because string.Format treats a
						// null argument as an empty string.
						plainMsg += string.Format(
							 Resources.GlobalResource.BrBrReasonColonBrParamBrBr,
							 message);
						plainMsg += Environment.NewLine;
						plainMsg += plainTable + GetTicketUrl(hdTicketId);

						string htmlBody = Mail.GetClearHtmlHead();
						htmlBody += Mail.GetHtmlFriendly(Resources.GlobalResource.TheRequestWasOpenedByApplicantDot);

						htmlBody += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Resources.GlobalResource.BrBrReasonColonBrBrBr) + "</span>";
						htmlBody = Act.insertHtmlIncludingPictures(htmlBody, htmlMessage, message, actId, ref clientAttachedImages, true);
						htmlBody +=
							htmlTable
							+ "<br /><br /></td></tr></table></body></html>";
						htmlBody = htmlBody.Replace("\r\n", "<br />");

						//add html and plain-text
						Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlBody : string.Empty, clientAttachedImages, null);
					}

					// send out mails
					if (mail.To.Count > 0)
					{
						Email.Queue(mail, Email.MailQueuePriority.Low);
					}
				}
			}

			// This runs even when no solver or operator rows were found, because it sits outside
			// the dt.Rows.Count check.
			if (sendToSubscribers)
			{
				// Open subscribers database ticket
				NotifySubscribersOnHdTicketOpen(actId, message, htmlMessage);
			}
			if (isOutOfOffice)
			{
				// Open main solvers database ticket
				NotifyMainSolversOnHdTicketOpen(actId, message, htmlMessage);
			}

		}

		/// <summary>
		/// Notifies request users whose section flag is set that a solver opened the request, with
		/// one message per distinct address. Afterwards it always calls
		/// NotifySubscribersOnHdTicketOpen.
		/// </summary>
		[WebMethod]
		public void NotifyOnHdTicketSolverOpen(int actId, string message, string htmlMessage)
		{
			AuthenticateRequest();

            Database.CheckVersion();

			// Check, if mail protocol was specified.
			if (Mail.GetSmtpClient() == null)
			{
				return;
			}

			bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

			DataSet mailDataSet = new DataSet();
			// Uses the starting act's row for templates, like the deadline notice.
			TableDatasetRow.Act_DataSetFill(mailDataSet, "Act", Act.GetStartingAct(actId));
			DataRow actRow = mailDataSet.Tables["Act"].Rows[0];

			// Open user database ticket

			DataTable userTable = TableDatasetRow.GetUserTable(
				"bHdSectionPersonNotifyUserOnHdTicketSolverOpen = 1", actId);

			// Deduplicates by address in the same way as the subscriber methods: the first row
			// wins and later rows for that address are skipped.
			Dictionary<string, Rebex.Mail.MailMessage> messagesList = new Dictionary<string, Rebex.Mail.MailMessage>();

			Rebex.Mime.Headers.MailAddress tempAddress;
			int defaultLanguageIndex = LangIndex(null);
			foreach (DataRow row in userTable.Rows)
			{
				int localeId = SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageIndex);

				Rebex.Mail.MailMessage mail = new Rebex.Mail.MailMessage();

				// set [From] header
				// skip if address is invalid
				if ((tempAddress = Mail.TryMailAddress(row["sHdSectionEmail"].ToString(), null)) != null)
				{
					mail.From = tempAddress;
				}

				// set [To] header
				// skip if address is invalid
				tempAddress = Mail.TryMailAddress(row["sUserEmail"].ToString(), row["sUser"].ToString());
				// if duplicate email address exists in recepients, exit from filling of this mail (don't send it)
				if ((tempAddress != null) && ( ! messagesList.ContainsKey(tempAddress.Address) ))
				{

					mail.To.Add(tempAddress);

					// A null liHdTicketUserPersonId makes this comparison false, so no
					// participants are added. Participant addresses go into this message's To only
					// and are never used as keys in messagesList.
					if (Convert.ToInt32(row["iPersonId"]) == (row["liHdTicketUserPersonId"] as int?))
					{
						// If the recipient is the request user, add all participants to To.
						DataTable participantsTable = TableDatasetRow.GetRequestParticipantsTable(
							"bHdSectionPersonNotifyUserOnHdTicketSolverOpen = 1", Convert.ToInt32(row["iHdTicketId"]));

						Rebex.Mime.Headers.MailAddress participantAddress;
						foreach (DataRow part in participantsTable.Rows)
						{
							participantAddress = Mail.TryMailAddress(part["sUserEmail"].ToString(), part["sUser"].ToString());
							if (participantAddress != null)
							{
								mail.To.Add(participantAddress);
							}
						}
					}

					string plainMsg, htmlBody;
					string htmlMsg, subject;

					plainMsg = ""; htmlBody = ""; htmlMsg = ""; subject = "";
					List<LinkedResourceAttachment> clientAttachedImages = new List<LinkedResourceAttachment>();

					Rebex.Mail.LinkedResource satisfiedImage = null;
					Rebex.Mail.LinkedResource unsatisfiedImage = null;
					bool customTemplateWithSatisfactionFeedbackExists;

					// SatisfactionFeedback images
					(satisfiedImage, unsatisfiedImage) = NotificationHelper.SatisfactionFeedbackHelper();

					if (NotificationHelper.CustomNotification(
						actRow,
						localeId,
						"NotifyUserOnHdTicketSolverOpen",
						message ?? "",
						htmlMessage ?? "",
						out subject,
						out plainMsg,
						out htmlMsg,
						out customTemplateWithSatisfactionFeedbackExists,
						out var htmlNotificationsEnabled, satisfiedImage.ContentId.Id, unsatisfiedImage.ContentId.Id))
					{
						mail.Subject = subject;
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						htmlMsg = Act.EncodeEmbeddedPictures(ref htmlMsg, ref clientAttachedImages);
						htmlMsg += Mail.GetHtmlEnd();

						//add html and plain-text
						Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlMsg : string.Empty, clientAttachedImages, null);

						// if HTML notification is desired AND we have something to notify AND custom template HTML contains satisfaction feedback
						if ((htmlEnabled && !string.IsNullOrEmpty(htmlMsg)) && customTemplateWithSatisfactionFeedbackExists)
						{
							mail.Resources.Add(satisfiedImage);
							mail.Resources.Add(unsatisfiedImage);
						}
					}
					else
					{
						//set [Subject] header
						mail.Subject = string.Format(Resources.GlobalResource.ParamParam,
							row["sHdTicketMessageTag"].ToString(),
							row["sHdTicket"]);
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						plainMsg = Resources.GlobalResource.YourRequestWasOpenDot;

						plainMsg += string.Format(
							 Resources.GlobalResource.BrBrReasonColonBrParamBrBr,
							 message);
						plainMsg += Environment.NewLine;

						plainMsg += TableDatasetRow.GetHdTicketTable(
							Convert.ToInt32(row["iHdTicketId"]),
							TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString()),
							(int)row["iPersonId"],
							true,
							false, null);

						plainMsg += GetTicketUrl((int)row["iHdTicketId"]);

						htmlBody += Mail.GetClearHtmlHead();
						htmlBody += Mail.GetHtmlFriendly(Resources.GlobalResource.YourRequestWasOpenDot);

						htmlBody += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Resources.GlobalResource.BrBrReasonColonBrBrBr) + "</span>";
						htmlBody = Act.insertHtmlIncludingPictures(htmlBody, htmlMessage, message, actId, ref clientAttachedImages, true);
						htmlBody += TableDatasetRow.GetHtmlTicketTable(
							Convert.ToInt32(row["iHdTicketId"]),
							TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString()),
							(int)row["iPersonId"],
							true,
							false);
						htmlBody +=

							"<br /><br /></td></tr></table></body></html>";
						htmlBody = htmlBody.Replace("\r\n", "<br />");

						// Set attachments: for now it is here, but only for plain-text email !
						Act.SetAttachments(mail, actId, htmlMessage);

						//add html and plain-text
						Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlBody : string.Empty, clientAttachedImages, null);

					}

					//add message to recepient list
					messagesList.Add(tempAddress.Address, mail);
				}
			}

			//finally send out mails
			foreach (Rebex.Mail.MailMessage messageObject in messagesList.Values)
			{
				// Each queued message already has at least the recipient's own address in To,
				// because it was added before the message entered messagesList. Subscribers are
				// notified only after this loop, and that call repeats authentication and the SMTP
				// check.
				Email.Queue(messageObject,
					Email.MailQueuePriority.Low);
			}
			// Open subscribers database ticket
			NotifySubscribersOnHdTicketOpen(actId, message, htmlMessage);
		}


		/// <summary>
		/// Notifies subscribers that the ticket was opened. It is called directly or from the two
		/// open notifications above, and its structure mirrors the deadline notice.
		/// </summary>
		[WebMethod]
		public void NotifySubscribersOnHdTicketOpen(int actId, string message, string htmlMessage)
		{
			AuthenticateRequest();

            Database.CheckVersion();

			//check, if mail protocol was specified
			if (Mail.GetSmtpClient() == null)
			{
				return;
			}

			bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

			DataSet mailDataSet = new DataSet();
			TableDatasetRow.Act_DataSetFill(mailDataSet, "Act", Act.GetStartingAct(actId));
			DataRow actRow = mailDataSet.Tables["Act"].Rows[0];

			DataTable subscribersTable = TableDatasetRow.GetSubscribersTable(actId);

			Dictionary<string, Rebex.Mail.MailMessage> messagesList = new Dictionary<string, Rebex.Mail.MailMessage>();

			Rebex.Mime.Headers.MailAddress tempAddress;
			int defaultLanguageIndex = LangIndex(null);
			foreach (DataRow row in subscribersTable.Rows)
			{
				int localeId = SetCulture(row["iPersonLocaleId"] as int?, defaultLanguageIndex);

				Rebex.Mail.MailMessage mail = new Rebex.Mail.MailMessage();

				// set [From] header
				// skip if address is invalid
				if ((tempAddress = Mail.TryMailAddress(row["sHdSectionEmail"].ToString(), null)) != null)
				{
					mail.From = tempAddress;
				}

				// set [To] header
				// skip if address is invalid
				tempAddress = Mail.TryMailAddress(row["sUserEmail"].ToString(), row["sUser"].ToString());
				// if duplicate email address exists in recepients, exit from filling of this mail (don't send it)
				if ((tempAddress != null) && ( ! messagesList.ContainsKey(tempAddress.Address) ))
				{

					mail.To.Add(tempAddress);

					string plainMsg;
					string htmlBody = "";
					string htmlMsg = "";

					string subject = "";
					string cancelSubscribeLink = NotificationHelper.CreateCancelNotificationsLink(
						Convert.ToInt32(row["iPersonId"]),
						Convert.ToInt32(row["iHdTicketId"]),
						false);
					string cancelAllNotifsLink = NotificationHelper.CreateCancelNotificationsLink(
						Convert.ToInt32(row["iPersonId"]),
						Convert.ToInt32(row["iHdTicketId"]),
						true);
					List<LinkedResourceAttachment> clientAttachedImages = new List<LinkedResourceAttachment>();
					bool hasSatisfactionFeedback, htmlNotificationsEnabled;
					if (NotificationHelper.CustomNotification(
						actRow,
						localeId,
						"NotifyUserOnHdTicketSolverOpen",
						message ?? "",
						htmlMessage ?? "",
						out subject,
						out plainMsg,
						out htmlMsg,
						out hasSatisfactionFeedback,
						out htmlNotificationsEnabled, null, null))
					{
						mail.Subject = subject;
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						plainMsg += "\n\n" + string.Format(Resources.GlobalResource.SubscribeWhyAmIGettingThis, cancelAllNotifsLink);

						// Both branches leave their final HTML in htmlBody, so the shared
						// attachment and AddContentToEmail calls after the if/else handle template
						// and built-in bodies alike.
						htmlBody = htmlMsg;
						htmlBody += "<br /><hr noshade class=\"quoted_message_line\">"
								   + "<i>" + string.Format(Resources.GlobalResource.SubscribeWhyAmIGettingThis, cancelSubscribeLink)
								   + "</i>";
						htmlBody = Act.EncodeEmbeddedPictures(ref htmlBody, ref clientAttachedImages);
						htmlBody += Mail.GetHtmlEnd();
					}
					else
					{
						//set [Subject] header
						mail.Subject = string.Format(Resources.GlobalResource.ParamParam,
							row["sHdTicketMessageTag"].ToString(),
							row["sHdTicket"]);
						mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

						plainMsg = string.Format(
							Resources.GlobalResource.SubscribeTicketWasOpened, Act.GetHdTicketTag(row));

						plainMsg += string.Format(
							Resources.GlobalResource.BrBrReasonColonBrParamBrBr,
							message ?? "");

						plainMsg += TableDatasetRow.GetHdTicketTable(
							Convert.ToInt32(row["iHdTicketId"]),
							TableDatasetRow.GetHdTicketFields(row["sHdSectionUserShowFields"].ToString()),
							(int)row["iPersonId"],
							true,
							false, null);

						plainMsg += string.Format(
							Resources.GlobalResource.SubscribeWhyAmIGettingThis,
							cancelAllNotifsLink);


						// Reset rather than appended, so nothing from the initial empty value or
						// earlier use carries over.
						htmlBody = Mail.GetClearHtmlHead();
						htmlBody += Mail.GetHtmlFriendly(string.Format(Resources.GlobalResource.SubscribeTicketWasOpened, Act.GetHdTicketTag(row)
						));

						htmlBody += "<span class=\"title_font\">" + Mail.GetHtmlFriendly(Resources.GlobalResource.BrBrReasonColonBrBrBr) + "</span>";
						htmlBody = Act.insertHtmlIncludingPictures(htmlBody, htmlMessage, message, actId, ref clientAttachedImages, true);
						htmlBody += TableDatasetRow.GetHtmlTicketTable(
							Convert.ToInt32(row["iHdTicketId"]),
							TableDatasetRow.TicketField.AllFields,
							(int)row["iPersonId"],
							true,
							false);

						htmlBody +=
							"<br /><hr noshade class=\"quoted_message_line\">"
							+ "<i>";
						htmlBody += string.Format(
							Resources.GlobalResource.SubscribeWhyAmIGettingThis,
							cancelSubscribeLink);
						htmlBody +=
							"</i></body></html>";
						htmlBody = htmlBody.Replace("\r\n", "<br />");
					}

					// Set attachments: for now it is here, but only for plain-text email !
					Act.SetAttachments(mail, actId, htmlMessage);

					//add html and plain-text
					Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlBody : string.Empty, clientAttachedImages, null);

					//add message to recepient list
					messagesList.Add(tempAddress.Address, mail);
				}
			}

			//finally send out mails
			try
			{
				// Messages are queued only after all of them are built. A failure while building
				// stops the method before anything is queued.
				foreach (Rebex.Mail.MailMessage messageObject in messagesList.Values)
				{
					if (messageObject.To.Count > 0)
					{
						Email.Queue(messageObject, Email.MailQueuePriority.Low);
					}

				}
			}
			catch (Exception ex)
			{
				// As in the deadline notice, only the exception source is logged, and the original
				// exception is rethrown.
				if (ex.Source != null)
					Console.WriteLine("IOException source: {0}", ex.Source);
				throw;
			}
		}


		/// <summary>
		/// Replies to a sender whose mail to a section was rejected, quoting the original message.
		/// All database work shares one connection scope, which the using block disposes on every
		/// exit, including the early return.
		/// </summary>
		[WebMethod]
		public void NotifyUserOnMessageRejected(
			int hdSectionId,
			string fromName,
			string fromEmail,
			string mailTo,
			string mailSent,
			string mailMessageId,
			string mailSubject,
			string mailBody)
		{
			AuthenticateRequest();

			using (IConnectionScope connScope = MimerexContext.GetConnectionScope())
			{
                Database.CheckVersion();

				// Check, if mail protocol was specified.
				if (Mail.GetSmtpClient() == null)
				{
					return;
				}

				bool htmlEnabled = NotificationHelper.HTMLNotificationsEnabled();

				// Parameterized section lookup on the scope's legacy connection and transaction.
				// Rows[0] requires a section with this id to exist.
				SqlDataAdapter a = new SqlDataAdapter("SELECT * FROM tHdSection WHERE iHdSectionId = @iHdSectionId", connScope.LegacyConnection);
				a.SelectCommand.Transaction = connScope.LegacyTransaction;
				a.SelectCommand.Parameters.AddWithValue("@iHdSectionId", hdSectionId);
				DataSet ds = new DataSet();
				a.Fill(ds, "tHdSection");
				DataRow hdSectionRow = ds.Tables["tHdSection"].Rows[0];

				Global.Person senderPerson = Global.Person.getPersonByEmail(connScope.LegacyConnection, connScope.LegacyTransaction, fromEmail);
				int defaultLanguageIndex = LangIndex(null);
				// A sender found by address gets their own locale. Otherwise the section's
				// DefaultLanguageId is used, with defaultLanguageIndex passed as the further
				// fallback.
				SetCulture(senderPerson == null ? hdSectionRow["DefaultLanguageId"] as int? : senderPerson.LocaleId, defaultLanguageIndex);

				string plainMsg;
				string htmlBody;

				Rebex.Mail.MailMessage mail = new Rebex.Mail.MailMessage();

				// set [From] header
				Rebex.Mime.Headers.MailAddress addr;
				if ((addr = Mail.TryMailAddress(hdSectionRow["sHdSectionEmail"].ToString(), null)) != null)
				{
					mail.From = addr;
				}

				// set [To] header if present
				if ((addr = Mail.TryMailAddress(fromEmail, fromName)) != null)
				{
					// When fromEmail is not a valid address, To stays empty. The body is still
					// built, but the final To check queues nothing.
					mail.To.Add(addr);
				}

				// set [Subject] header
				mail.Subject = "RE: " + Mail.TrimLeft_Re_Fw(mailSubject);
				// The subject is truncated after the "RE: " prefix is added, so the prefix counts
				// toward SUBJECT_MAX_LENGHT.
				mail.Subject = (mail.Subject.Length > SUBJECT_MAX_LENGHT ? mail.Subject.Remove(SUBJECT_MAX_LENGHT) : mail.Subject);

				plainMsg = Resources.GlobalResource.YourRequestWasRejectedBecauseYouAreNotPermittedToUseThisServiceDotBrBr;
				plainMsg += hdSectionRow["sHdSection"].ToString();
				plainMsg += Environment.NewLine;

				htmlBody = Mail.GetClearHtmlHead();
				htmlBody += Mail.GetHtmlFriendly(Resources.GlobalResource.YourRequestWasRejectedBecauseYouAreNotPermittedToUseThisServiceDotBrBr
				);
				htmlBody += Mail.GetHtmlFriendly(hdSectionRow["sHdSection"].ToString()) + "<br />";

				// The phone line is added only when the column is not DBNull. An empty string
				// still produces it.
				if (hdSectionRow["sHdSectionPhone"] != DBNull.Value)
				{
					plainMsg += string.Format(
						Resources.GlobalResource.PhoneColonParamBr,
						hdSectionRow["sHdSectionPhone"].ToString());
					htmlBody += Mail.GetHtmlFriendly(string.Format(Resources.GlobalResource.PhoneColonParamBr, hdSectionRow["sHdSectionPhone"].ToString())
					) + "<br />";
				}

				// Decorates the sender only after fromEmail has already been used for the person
				// lookup and the To header, so those saw the raw values. For example, fromName
				// "Help" and fromEmail "x@y" become "Help " and "[x@y]", which print as "Help
				// [x@y]".
				if (fromName.Length > 0) { fromName += " "; }
				if (fromEmail.Length > 0) { fromEmail = "[" + fromEmail + "]"; }
				plainMsg += Environment.NewLine;
				// The plain-text quote is formatted before the newline normalization below, so it
				// keeps mailBody's original line endings.
				plainMsg += string.Format(
					Resources.GlobalResource.BrOriginalMessageBrFromColonParamParamBrSentColonParamBrToColonParamParamBrSubjectColonParamBrBrParamBrBr,
					fromName, fromEmail, mailSent, hdSectionRow["sHdSection"].ToString() + " ", "[" + mailTo + "]", mailSubject, mailBody);

				// fix mixed newlines
				mailBody = mailBody.Replace("\r\n", "\n");
				// The order matters: CRLF first becomes LF, then a lone CR becomes LF, then every
				// LF becomes CRLF. For example, "a\rb\r\nc" ends as "a\r\nb\r\nc". Running the
				// last step first would turn an existing CRLF into CR CR LF.
				mailBody = mailBody.Replace("\r", "\n");
				mailBody = mailBody.Replace("\n", "\r\n");

				string htmlMsg = "<hr noshade style=\"border: 0;color: #B5C4DF;background-color: #B5C4DF;height:1px;\">";
				htmlMsg += "<span class=\"quoted_header_font\">";
				htmlMsg +=
					"<b>" + Mail.GetHtmlFriendly(Resources.GlobalResource.From) + ": </b>" + Mail.GetHtmlFriendly(fromName) + Mail.GetHtmlFriendly(fromEmail) + "<br />"
					+ "<b>" + Mail.GetHtmlFriendly(Resources.GlobalResource.Sent) + ": </b>" + Mail.GetHtmlFriendly(mailSent) + "<br />"
					+ "<b>" + Mail.GetHtmlFriendly(Resources.GlobalResource.To) + ": </b>" + Mail.GetHtmlFriendly(mailTo) + "<br />"
					+ "<b>" + Mail.GetHtmlFriendly(Resources.GlobalResource.SubjectMail) + ": </b>" + Mail.GetHtmlFriendly(mailSubject) + "<br />";
				htmlMsg += "</span>";

				htmlMsg += "<br /><span class=\"quoted_text_font\">";
				// GetHtmlFriendly runs before the CRLFs are replaced, so the <br /> tags added
				// here do not pass through it.
				htmlMsg += Mail.GetHtmlFriendly(mailBody).Replace("\r\n", "<br />");
				htmlMsg += "</span>";

				htmlBody += htmlMsg;
				htmlBody +=
					"<br /><br /></td></tr></table></body></html>";
				// Covers CRLFs coming from the resource strings and the section name, which were
				// added to htmlBody without the replacement above.
				htmlBody = htmlBody.Replace("\r\n", "<br />");

				//add html and plain-text
				Mail.AddContentToEmail(ref mail, plainMsg, htmlEnabled ? htmlBody : string.Empty, null, null);

				// Marks the reply as automatic in the sense of RFC 3834, so mail systems that
				// follow it do not answer with further automatic replies.
				mail.Headers.Add("Auto-Submitted", "auto-replied");

				// In-Reply-To is set only for a non-blank id. It lets mail clients thread the
				// reply with the rejected message.
				if (mailMessageId != null && mailMessageId.Trim().Length > 0)
				{
					mail.Headers.Add("In-Reply-To", mailMessageId);
				}

				// send out mails
				if (mail.To.Count > 0)
					Email.Queue(mail, Email.MailQueuePriority.Low);
			}
		}
		#endregion
	}
}
