<%@ WebHandler Language="C#" Class="AppCompleteGeneric.Services.GetImage" %>
