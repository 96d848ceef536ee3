<%@ WebService Language="C#" Class="Mimerex.Helpdesk.HelpdeskWebService" %>
