<%@ WebHandler Language="C#" Class="Jaldevex.ImageUploadColumn.Layouts.Jaldevex.ImageUploadColumn.ImageUploadHandler, Jaldevex.ImageUploadColumn" %>
