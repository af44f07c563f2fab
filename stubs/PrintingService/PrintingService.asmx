<%@ WebService Language="C#" Class="Alnotor.MobileSMARTS.PrintingService.PrintingService" %>
