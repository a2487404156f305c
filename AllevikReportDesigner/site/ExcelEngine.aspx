<%@ Page Language="C#" Inherits="Quantum.ReportDesigner.ExcelEnginePage" %>
