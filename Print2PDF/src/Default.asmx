<%@ WebService Language="C#" Class="Print2PDF.Print2PDF_WebService" %>
