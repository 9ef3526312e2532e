<%@ WebHandler Language="C#" Class="AppCompleteGeneric.PeriodicActions.GetReport" %>
