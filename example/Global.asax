<%@ Application Inherits="Example.WebApiApplication" Language="C#" %>
