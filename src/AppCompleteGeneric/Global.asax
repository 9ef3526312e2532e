<%@ Application Codebehind="Global.asax.cs" Inherits="AppCompleteGeneric.Global" Language="C#" %>
