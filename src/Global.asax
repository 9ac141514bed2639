<%@ Application Codebehind="global.asax.cs" Inherits="synchronizer.MvcApplication" Language="C#" %>
