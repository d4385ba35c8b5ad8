<%@ Application Inherits="Print2PDF_WebApp.Global" %>
