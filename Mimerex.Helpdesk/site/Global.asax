<%@ Application Language="C#" Inherits="Mimerex.Helpdesk.AppGlobal" %>
