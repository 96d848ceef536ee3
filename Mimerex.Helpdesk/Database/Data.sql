-- The rows a new Mimerex Service Desk database needs.
INSERT INTO tDb (iDbLocaleId, sDbVersion) VALUES (1033, N'11.0')
GO

INSERT INTO tPerson (sPerson, bPersonSystem, App) VALUES (N'System', 1, 0)
GO

-- The guest: the requester of tickets from unknown senders (tHdTicket.liHdTicketUserPersonId is NULL for them).
INSERT INTO tPerson (sPerson, bPersonGuest, App) VALUES (N'Guest', 1, 0)
GO

-- The languages the *Loc views give names in: English (the database's locale), Czech, Slovak, and the invariant language 127
-- (Locale's default, the language of the invariant resources).
INSERT INTO tLocale (iLocaleId, sLocale) VALUES (1033, N'English')
GO
INSERT INTO tLocale (iLocaleId, sLocale) VALUES (127, N'Invariant Language')
GO
INSERT INTO tLocale (iLocaleId, sLocale) VALUES (1029, N'Czech')
GO
INSERT INTO tLocale (iLocaleId, sLocale) VALUES (1051, N'Slovak')
GO

-- Act kinds. The code reads them by these ids: 1 = e-mail, 2-8 and 10 = kinds a person writes, 9 = event (an operation
-- on the ticket, tAct.ActOperationId), 11 = notification; 12 = inter-process communication.
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (1, N'E-mail', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (2, N'Telephone', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (3, N'Personal visit', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (4, N'Remote support', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (5, N'Note', 0)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (6, N'Work', 0)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (7, N'Chat', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (8, N'Comment', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (9, N'Event', 0)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (10, N'Message', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (11, N'Notification', 1)
GO
INSERT INTO tActKind (iActKindId, sActKind, bActKindShowApplicant) VALUES (12, N'Inter-process communication', 0)
GO

-- Relation types the code reads by id (RelationTypeKind.ParentOf = 2, RelationTypeKind.Blocked = 4).
INSERT INTO TicketRelationType (Id, Name) VALUES (2, N'Parent of')
GO
INSERT INTO TicketRelationType (Id, Name) VALUES (4, N'Blocks')
GO

-- The default ticket process (tHdSection.TicketProcessId 1) with its states, by id: 1 New, 2 In progress, 3 Waiting for requester,
-- 4 Resolved, 5 Closed, and the moves between them.
INSERT INTO TicketProcess (Name) VALUES (N'Default')
GO
INSERT INTO TicketState (Name, TicketProcessId, IsInitial) VALUES (N'New', 1, 1)
GO
INSERT INTO TicketState (Name, TicketProcessId) VALUES (N'In progress', 1)
GO
INSERT INTO TicketState (Name, TicketProcessId, SendNotificationForRequester) VALUES (N'Waiting for requester', 1, 1)
GO
INSERT INTO TicketState (Name, TicketProcessId, IsResolved) VALUES (N'Resolved', 1, 1)
GO
INSERT INTO TicketState (Name, TicketProcessId) VALUES (N'Closed', 1)
GO
INSERT INTO TicketStateTransition (FromTicketStateId, ToTicketStateId)
SELECT f.Id, t.Id FROM TicketState f JOIN TicketState t ON t.Id <> f.Id
WHERE (f.Id IN (1, 2, 3) AND t.Id IN (2, 3, 4)) OR (f.Id = 4 AND t.Id IN (2, 5))
GO
