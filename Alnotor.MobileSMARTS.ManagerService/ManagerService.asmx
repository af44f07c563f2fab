<%@ WebService Language="C#" Class="Alnotor.MobileSMARTS.ManagerService.ManagerService" %>
