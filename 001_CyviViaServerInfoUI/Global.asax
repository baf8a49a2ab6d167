<%@ Application Inherits="ServerInfo.Global" Language="C#" %>
