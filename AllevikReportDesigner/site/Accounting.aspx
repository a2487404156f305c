<%@ Page Language="C#" Inherits="Quantum.ReportDesigner.AccountingWorkspacePage" %>
