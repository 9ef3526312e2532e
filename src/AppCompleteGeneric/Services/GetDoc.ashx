<%@ WebHandler Language="C#" Class="AppCompleteGeneric.Services.GetDoc" %>
