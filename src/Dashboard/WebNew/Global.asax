<%@ Application Language="C#" Inherits="SelraNia.Dashboard.WebNew.Global" %>
