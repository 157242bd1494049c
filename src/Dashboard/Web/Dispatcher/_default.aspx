<%@ Page Language="C#" Inherits="SelraNia.Dashboard.Web.Dispatcher._default" %>
