<%@ Page Language="C#" Inherits="Quantum.ReportDesigner.FreeReportWorkspacePage" %>
