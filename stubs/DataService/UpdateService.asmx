<%@ WebService Language="C#" Class="Alnotor.MobileSMARTS.DataService.UpdateService" %>
