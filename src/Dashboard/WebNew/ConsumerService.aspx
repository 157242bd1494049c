<%@ Page Language="C#" Inherits="SelraNia.Dashboard.WebNew.ConsumerService" %>
