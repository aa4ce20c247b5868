using System.Reflection;
using System.Runtime.CompilerServices;
using FileAccessNativeMessaging;

[assembly: AssemblyTitle(CommonConstants.ProductFullName)]
[assembly: AssemblyProduct(CommonConstants.ProductName)]
[assembly: AssemblyCompany(CommonConstants.CompanyFullName)]
[assembly: AssemblyCopyright(CommonConstants.ProductCopyright)]
[assembly: AssemblyVersion(CommonConstants.ProductVersion)]
[assembly: AssemblyFileVersion(CommonConstants.ProductVersion)]
[assembly: InternalsVisibleTo("FileAccessNativeMessaging.Tests")]
