<%@ WebHandler Language="C#" Class="SelraNia.AdminConsole.Web.Manifest" %>
