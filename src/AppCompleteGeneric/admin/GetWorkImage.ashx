<%@ WebHandler Language="C#" Class="AppCompleteGeneric.admin.GetWorkImage" %>
