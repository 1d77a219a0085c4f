<%@ Application Codebehind="src/global.asax.cs" Inherits="Website.MvcApplication" Language="C#" %>
