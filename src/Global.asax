<%@ Application Codebehind="Global.asax.cs" Inherits="VisualCronWebClient.MvcApplication" Language="C#" %>
