// Stand-in for the parts of .NET Framework's System.ServiceModel.dll and System.ServiceModel.Web.dll
// that Mono 6.8's copies lack (build-time tool, used only by this machine's start command and tests):
//   - System.ServiceModel: public ReadOnlyCollection<ServiceEndpoint> ServiceHostBase.AddDefaultEndpoints(),
//     whose body calls MonoWcf.ServiceFills.AddDefaultEndpoints(this) in MonoWcf.dll;
//   - System.ServiceModel.Web: public class System.ServiceModel.Web.WebFaultException : FaultException,
//     with .ctor(HttpStatusCode), the protected serialization .ctor and StatusCode { get; }.
// Missing types and members can't be added at run time, so this writes patched copies of Mono's
// assemblies (same names and versions) that the start script puts first on MONO_PATH.
// Usage: mono MonoWcf.Patcher.exe OUTDIR [MONO_LIB_DIR (default /usr/lib/mono/4.5)]
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoWcf.Patcher
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: MonoWcf.Patcher.exe OUTDIR [MONO_LIB_DIR]"); return 2; }
            string outDir = args[0], libDir = args.Length > 1 ? args[1] : "/usr/lib/mono/4.5";
            Directory.CreateDirectory(outDir);
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(libDir);
            var rp = new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate };

            using (var asm = AssemblyDefinition.ReadAssembly(Path.Combine(libDir, "System.ServiceModel.dll"), rp))
            {
                AddDefaultEndpoints(asm.MainModule);
                asm.Write(Path.Combine(outDir, "System.ServiceModel.dll"));
            }
            using (var asm = AssemblyDefinition.ReadAssembly(Path.Combine(libDir, "System.ServiceModel.Web.dll"), rp))
            {
                AddWebFaultException(asm.MainModule);
                asm.Write(Path.Combine(outDir, "System.ServiceModel.Web.dll"));
            }
            Console.WriteLine("MonoWcf.Patcher: wrote patched System.ServiceModel.dll and System.ServiceModel.Web.dll to " + outDir);
            return 0;
        }

        // public ReadOnlyCollection<ServiceEndpoint> AddDefaultEndpoints() => MonoWcf.ServiceFills.AddDefaultEndpoints(this);
        static void AddDefaultEndpoints(ModuleDefinition m)
        {
            var host = m.GetType("System.ServiceModel.ServiceHostBase");
            if (host.Methods.Any(x => x.Name == "AddDefaultEndpoints")) return;
            var endpoint = m.GetType("System.ServiceModel.Description.ServiceEndpoint");
            var roc = new TypeReference("System.Collections.ObjectModel", "ReadOnlyCollection`1", m, m.TypeSystem.CoreLibrary);
            roc.GenericParameters.Add(new GenericParameter(roc));
            var ret = new GenericInstanceType(roc);
            ret.GenericArguments.Add(endpoint);

            var monoWcf = new AssemblyNameReference("MonoWcf", new Version(1, 0, 0, 0));
            m.AssemblyReferences.Add(monoWcf);
            var fills = new TypeReference("MonoWcf", "ServiceFills", m, monoWcf);
            var target = new MethodReference("AddDefaultEndpoints", ret, fills) { HasThis = false };
            target.Parameters.Add(new ParameterDefinition(host));

            // Emitted without Virtual, unlike .NET Framework's
            // ServiceHostBase.AddDefaultEndpoints, which is virtual, so a derived host cannot
            // override it. The body only forwards to ServiceFills instead of building the default
            // endpoints itself.
            var method = new MethodDefinition("AddDefaultEndpoints", MethodAttributes.Public | MethodAttributes.HideBySig, ret);
            var il = method.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, target);
            il.Emit(OpCodes.Ret);
            host.Methods.Add(method);
        }

        static AssemblyNameReference Ref(ModuleDefinition m, string name)
        {
            return m.AssemblyReferences.First(r => r.Name == name);
        }

        // [Serializable] public class WebFaultException : FaultException
        // {
        //     public WebFaultException(HttpStatusCode statusCode) : base(statusCode.ToString()) { StatusCode = statusCode; }
        //     protected WebFaultException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        //     public HttpStatusCode StatusCode { get; private set; }
        // }
        static void AddWebFaultException(ModuleDefinition m)
        {
            if (m.GetType("System.ServiceModel.Web.WebFaultException") != null) return;
            var faultException = new TypeReference("System.ServiceModel", "FaultException", m, Ref(m, "System.ServiceModel"));
            var statusType = new TypeReference("System.Net", "HttpStatusCode", m, Ref(m, "System")) { IsValueType = true };
            var infoType = new TypeReference("System.Runtime.Serialization", "SerializationInfo", m, m.TypeSystem.CoreLibrary);
            var contextType = new TypeReference("System.Runtime.Serialization", "StreamingContext", m, m.TypeSystem.CoreLibrary) { IsValueType = true };

            var type = new TypeDefinition("System.ServiceModel.Web", "WebFaultException",
                TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Serializable | TypeAttributes.BeforeFieldInit, faultException);
            m.Types.Add(type);
            var field = new FieldDefinition("<StatusCode>k__BackingField", FieldAttributes.Private, statusType);
            type.Fields.Add(field);

            const MethodAttributes ctorAttrs = MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            var baseReason = new MethodReference(".ctor", m.TypeSystem.Void, faultException) { HasThis = true };
            baseReason.Parameters.Add(new ParameterDefinition(m.TypeSystem.String));
            // Only this public constructor and the protected serialization one are added. .NET
            // Framework's WebFaultException also has a constructor taking a status code and known
            // types, which code built against this copy cannot call.
            var ctor = new MethodDefinition(".ctor", ctorAttrs | MethodAttributes.Public, m.TypeSystem.Void);
            ctor.Parameters.Add(new ParameterDefinition("statusCode", ParameterAttributes.None, statusType));
            var il = ctor.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Box, statusType);
            il.Emit(OpCodes.Callvirt, new MethodReference("ToString", m.TypeSystem.String, m.TypeSystem.Object) { HasThis = true });
            il.Emit(OpCodes.Call, baseReason);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
            type.Methods.Add(ctor);

            var baseSer = new MethodReference(".ctor", m.TypeSystem.Void, faultException) { HasThis = true };
            baseSer.Parameters.Add(new ParameterDefinition(infoType));
            baseSer.Parameters.Add(new ParameterDefinition(contextType));
            var serCtor = new MethodDefinition(".ctor", ctorAttrs | MethodAttributes.Family, m.TypeSystem.Void);
            serCtor.Parameters.Add(new ParameterDefinition("info", ParameterAttributes.None, infoType));
            serCtor.Parameters.Add(new ParameterDefinition("context", ParameterAttributes.None, contextType));
            il = serCtor.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, baseSer);
            il.Emit(OpCodes.Ret);
            type.Methods.Add(serCtor);

            var getter = new MethodDefinition("get_StatusCode",
                MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, statusType);
            il = getter.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            type.Methods.Add(getter);
            var property = new PropertyDefinition("StatusCode", PropertyAttributes.None, statusType) { GetMethod = getter };
            type.Properties.Add(property);
        }
    }
}
