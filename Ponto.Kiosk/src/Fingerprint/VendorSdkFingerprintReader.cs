/*
 * Drives a native fingerprint SDK through P/Invoke to capture templates and to search a local
 * gallery for a match. Every native operation runs inside WithInitializedSdk, which takes a
 * process-wide lock, initializes the SDK, runs the operation and terminates the SDK afterwards, so
 * no session outlives a call. Captured templates get an 8-byte prefix marking them as probe or
 * enrolled. Identify and IdentifyEnrolled strip the probe's prefix and keep only gallery entries
 * carrying the enrolled prefix, then hand them to the native N-way search. During a capture, the
 * static progress callback reaches a per-call CallbackState through a GCHandle, and
 * CaptureTemplate reads that state's flags once the native call returns.
 */
using System.Runtime.InteropServices;

namespace Ponto.Kiosk.Fingerprint;

public sealed class VendorSdkFingerprintReader:IFingerprintReader
{
    public string Name=>"Futronic FS80H (Standard SDK 4.2)";
    public bool IsSimulated=>false;
    /// <summary>
    /// Fails fast at construction: it requires Windows, a 32-bit process (IntPtr.Size 4) and farn
    /// in 1..1000. It then opens one SDK session to confirm the scanner answers, so a broken setup
    /// surfaces here rather than on the first capture.
    /// </summary>
    public VendorSdkFingerprintReader(int farn=166)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("O SDK Futronic exige Windows.");
        if(IntPtr.Size!=4) throw new PlatformNotSupportedException("O SDK Futronic 4.2 instalado é 32-bit. Publique o quiosque para win-x86.");
        if(farn<1||farn>1000) throw new ArgumentOutOfRangeException(nameof(farn),"O FARN do SDK Futronic deve estar entre 1 e 1000.");
        _farn=farn;
        ValidateSdkAndScanner();
    }
    /// <summary>
    /// Runs the blocking capture on the thread pool. Passing CancellationToken.None to Task.Run
    /// means the work always starts, and ct is honoured only by CaptureTemplate and the progress
    /// callback. The result is prefixed with the probe marker.
    /// </summary>
    public Task<byte[]> ReadAsync(CancellationToken ct){ThrowIfDisposed();return Task.Run(()=>AddTemplateMarker(ProbeTemplateMarker,CaptureTemplate(PurposeIdentify,null,ct)),CancellationToken.None);}
    public Task<byte[]> EnrollAsync(int fingerIndex,IProgress<string> progress,CancellationToken ct)
    {
        ThrowIfDisposed();
        // Rejects indexes outside 0..9 before any work is scheduled. progress is required because
        // the first instruction is reported through it unconditionally.
        if(fingerIndex<0||fingerIndex>9) throw new ArgumentOutOfRangeException(nameof(fingerIndex));
        ArgumentNullException.ThrowIfNull(progress);
        return Task.Run(()=>
        {
            ct.ThrowIfCancellationRequested();
            progress.Report("Encoste o dedo e mantenha-o apoiado até a leitura ser concluída.");
            try
            {
                return AddTemplateMarker(EnrolledTemplateMarker,CaptureTemplate(PurposeEnroll,progress,ct));
            }
            catch(FutronicSdkException ex) when(ex.Code==10)
            {
                // SDK code 10, which CheckSdkResult maps to inconsistent sampling, is rewrapped
                // with an instruction for the user. Other SDK failures propagate as the nested
                // exception type, which derives from InvalidOperationException.
                throw new InvalidOperationException("A leitura do dedo ficou inconsistente. Retire o dedo, limpe e seque a superfície do leitor e tente novamente.",ex);
            }
        },CancellationToken.None);
    }

    /// <summary>
    /// Accepts only a probe produced by ReadAsync, so an enrolled template passed here fails the
    /// marker check and throws. Returns the index in candidates of the chosen match, or -1.
    /// </summary>
    public int Identify(byte[] probe,IReadOnlyList<byte[]> candidates)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(candidates);
        if(!TryRemoveTemplateMarker(probe,ProbeTemplateMarker,out var nativeProbe))
            throw new ArgumentException("O template de leitura não foi criado pelo Futronic Standard SDK 4.2.",nameof(probe));
        return IdentifyNativeTemplate(nativeProbe,candidates);
    }

    /// <summary>
    /// Runs the same search as Identify, but the probe must carry the enrolled marker, so a stored
    /// template can be checked against the gallery.
    /// </summary>
    public int IdentifyEnrolled(byte[] enrolledTemplate,IReadOnlyList<byte[]> candidates)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(enrolledTemplate);
        ArgumentNullException.ThrowIfNull(candidates);
        if(!TryRemoveTemplateMarker(enrolledTemplate,EnrolledTemplateMarker,out var nativeProbe))
            throw new ArgumentException("O template de cadastro não foi criado pelo Futronic Standard SDK 4.2.",nameof(enrolledTemplate));
        return IdentifyNativeTemplate(nativeProbe,candidates);
    }

    /// <summary>
    /// An empty gallery returns -1 without opening a session. Entries without the enrolled marker
    /// are skipped rather than rejected, a null entry throws, and if no entry survives the method
    /// throws an error asking for re-enrollment. Example: candidates [A enrolled, B unmarked, C
    /// enrolled] become (0,A) and (2,C); if the SDK matches C, key 2 maps back to candidates[2].
    /// </summary>
    private int IdentifyNativeTemplate(byte[] nativeProbe,IReadOnlyList<byte[]> candidates)
    {
        if(candidates.Count==0) return -1;
        var compatibleCandidates=new List<(int OriginalIndex,byte[] Template)>();
        for(var i=0;i<candidates.Count;i++)
        {
            var candidate=candidates[i]??throw new ArgumentException("A galeria contém um template nulo.",nameof(candidates));
            if(TryRemoveTemplateMarker(candidate,EnrolledTemplateMarker,out var nativeTemplate))
                compatibleCandidates.Add((i,nativeTemplate));
        }
        if(compatibleCandidates.Count==0)
            throw new InvalidOperationException("As digitais locais foram cadastradas com outro SDK. Recadastre os colaboradores neste quiosque usando o Futronic Standard SDK 4.2.");

        return WithInitializedSdk(()=>
        {
            // Parameters are applied again inside every session because each call initializes the
            // SDK anew; parameter 13 receives the constructor's farn.
            SetSdkParameter(4,FrameSourceFutronicUsb);
            SetSdkParameter(14,CurrentTemplateVersion);
            SetSdkParameter(13,_farn);
            SetSdkParameter(9,1);
            SetSdkParameter(11,1);
            SetSdkParameter(16,0);

            // The probe is copied into unmanaged memory so the native call sees a fixed address;
            // the finally block frees it even if a later step throws.
            var nativeProbePtr=Marshal.AllocHGlobal(nativeProbe.Length);
            var recordsPtr=IntPtr.Zero;
            var matchesPtr=IntPtr.Zero;
            // Each buffer is added to these lists right after it is allocated, so the finally
            // block frees exactly what exists if the loop stops part way.
            var candidateBuffers=new List<IntPtr>(compatibleCandidates.Count);
            var recordBuffers=new List<IntPtr>(compatibleCandidates.Count);
            try
            {
                Marshal.Copy(nativeProbe,0,nativeProbePtr,nativeProbe.Length);
                var probeData=new NativeData{Size=(uint)nativeProbe.Length,Data=nativeProbePtr};
                CheckSdkResult(NativeMethods.SetBaseTemplate(ref probeData),"Definir o template-base para identificação");

                // With Pack=1 in a 32-bit process, each record is 16 key bytes plus 4, so 20
                // bytes, and record i sits at offset 20*i. checked() turns an overflowing product
                // into an OverflowException instead of an undersized allocation.
                var recordSize=Marshal.SizeOf<NativeIdentifyRecord>();
                var matchedSize=Marshal.SizeOf<NativeMatchedRecord>();
                recordsPtr=Marshal.AllocHGlobal(checked(recordSize*compatibleCandidates.Count));
                matchesPtr=Marshal.AllocHGlobal(checked(matchedSize*compatibleCandidates.Count));

                for(var i=0;i<compatibleCandidates.Count;i++)
                {
                    var candidate=compatibleCandidates[i];
                    // Each candidate needs two allocations: its template bytes, and a NativeData
                    // header pointing at them that the record references by pointer.
                    var candidatePtr=Marshal.AllocHGlobal(candidate.Template.Length);
                    candidateBuffers.Add(candidatePtr);
                    Marshal.Copy(candidate.Template,0,candidatePtr,candidate.Template.Length);
                    var nativeDataPtr=Marshal.AllocHGlobal(Marshal.SizeOf<NativeData>());
                    recordBuffers.Add(nativeDataPtr);
                    var nativeData=new NativeData{Size=(uint)candidate.Template.Length,Data=candidatePtr};
                    Marshal.StructureToPtr(nativeData,nativeDataPtr,false);

                    // The first 4 bytes of the key hold the candidate's index in the original list
                    // (native byte order, the rest zero). Matches are mapped back through this
                    // key, which keeps indexes right despite skipped entries.
                    var key=new byte[16];
                    BitConverter.GetBytes(candidate.OriginalIndex).CopyTo(key,0);
                    var record=new NativeIdentifyRecord{KeyValue=key,Data=nativeDataPtr};
                    Marshal.StructureToPtr(record,IntPtr.Add(recordsPtr,i*recordSize),false);
                }

                var templates=new NativeIdentifyArray{TotalNumber=(uint)compatibleCandidates.Count,Members=recordsPtr};
                // The matches buffer has room for one record per candidate, the most the search
                // can legitimately report.
                var matches=new NativeMatchedArray{TotalNumber=(uint)compatibleCandidates.Count,Members=matchesPtr};
                var matchCount=0U;
                CheckSdkResult(NativeMethods.IdentifyN(ref templates,ref matchCount,ref matches),"Identificar na galeria local");
                // Reading beyond that capacity would run past the end of matchesPtr, so a larger
                // count is treated as an SDK error before any record is read.
                if(matchCount>(uint)compatibleCandidates.Count)
                    throw new InvalidOperationException("O SDK Futronic retornou mais correspondências do que templates fornecidos.");

                // bestFarn starts at int.MaxValue so the first reported value replaces it; with
                // zero matches bestIndex stays -1.
                var bestIndex=-1;
                var bestFarn=int.MaxValue;
                for(var i=0;i<matchCount;i++)
                {
                    var matched=Marshal.PtrToStructure<NativeMatchedRecord>(IntPtr.Add(matchesPtr,i*matchedSize));
                    var originalIndex=BitConverter.ToInt32(matched.KeyValue,0);
                    // The unsigned cast catches negative keys and keys at or beyond
                    // candidates.Count in a single comparison.
                    if((uint)originalIndex>=(uint)candidates.Count)
                        throw new InvalidOperationException("O SDK Futronic retornou uma chave de correspondência inválida.");
                    // Entre os resultados aceitos pelo SDK, escolha a maior semelhança reportada pelo próprio Futronic.
                    if(matched.Farn<bestFarn)
                    {
                        // A strict less-than keeps the earlier record on ties. For example, Farn
                        // 50 for key 0 followed by Farn 20 for key 2 yields 2.
                        bestFarn=matched.Farn;
                        bestIndex=originalIndex;
                    }
                }
                return bestIndex;
            }
            finally
            {
                // Record headers and template buffers are freed before the arrays that point to
                // them. matchesPtr and recordsPtr may still be zero if an earlier step threw.
                foreach(var ptr in recordBuffers) Marshal.FreeHGlobal(ptr);
                foreach(var ptr in candidateBuffers) Marshal.FreeHGlobal(ptr);
                if(matchesPtr!=IntPtr.Zero) Marshal.FreeHGlobal(matchesPtr);
                if(recordsPtr!=IntPtr.Zero) Marshal.FreeHGlobal(recordsPtr);
                Marshal.FreeHGlobal(nativeProbePtr);
            }
        });
    }

    /// <summary>
    /// Only sets the flag that ThrowIfDisposed checks; no native resource is held between calls
    /// because WithInitializedSdk terminates every session.
    /// </summary>
    public void Dispose(){Interlocked.Exchange(ref _disposed,1);}

    /// <summary>
    /// Performs one native capture for the given purpose and returns the raw template bytes without
    /// a marker.
    /// </summary>
    private byte[] CaptureTemplate(int purpose,IProgress<string>? progress,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return WithInitializedSdk(()=>
        {
            var state=new CallbackState(progress,ct);
            // The GCHandle lets the static callback reach this call's state through the context
            // pointer; it is freed in finally so the state can be collected.
            var handle=GCHandle.Alloc(state);
            var templatePtr=IntPtr.Zero;
            try
            {
                ConfigureCapture();
                // The output buffer is sized from the SDK's reported maximum, which must be
                // positive and no more than MaxTemplateSizeBytes (64,000).
                CheckSdkResult(NativeMethods.GetParam(6,out var maxSize),"Consultar o tamanho máximo do template");
                if(maxSize<=0 || maxSize>MaxTemplateSizeBytes)
                    throw new InvalidOperationException($"O SDK Futronic retornou um tamanho de template inválido: {maxSize} bytes.");

                templatePtr=Marshal.AllocHGlobal(maxSize);
                var template=new NativeData{Size=(uint)maxSize,Data=templatePtr};
                var result=NativeMethods.Enroll(GCHandle.ToIntPtr(handle),(uint)purpose,ref template);
                // These checks come before CheckSdkResult so a callback failure, a cancellation or
                // a fake-finger signal is reported as such, not through the generic mapping of the
                // returned code.
                if(state.CallbackException is not null)
                    throw new InvalidOperationException("Falha ao processar o progresso da captura biométrica.",state.CallbackException);
                if(ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                if(state.FakeSourceDetected)
                    throw new InvalidOperationException("O SDK detectou uma possível impressão falsa e cancelou a captura.");
                CheckSdkResult(result,purpose==PurposeEnroll?"Cadastrar a digital":"Capturar a digital");
                // The SDK writes the actual length back into template.Size. Before copying, that
                // length must be non-zero and fit both the allocated buffer and the size cap.
                if(template.Size==0 || template.Size>MaxTemplateSizeBytes || template.Size>(uint)maxSize)
                    throw new InvalidOperationException($"O SDK Futronic retornou um tamanho de template inválido: {template.Size} bytes.");

                var bytes=new byte[checked((int)template.Size)];
                Marshal.Copy(template.Data,bytes,0,bytes.Length);
                return bytes;
            }
            finally
            {
                if(templatePtr!=IntPtr.Zero) Marshal.FreeHGlobal(templatePtr);
                handle.Free();
            }
        });
    }

    /// <summary>
    /// Opens a short session that selects the USB frame source and reads parameter 3, which must be
    /// positive. A missing DLL or a DLL built for the wrong architecture becomes one message naming
    /// the DLLs and x86.
    /// </summary>
    private void ValidateSdkAndScanner()
    {
        try
        {
            WithInitializedSdk(()=>
            {
                SetSdkParameter(4,FrameSourceFutronicUsb);
                CheckSdkResult(NativeMethods.GetParam(3,out var imageSize),"Verificar a comunicação com o leitor Futronic");
                if(imageSize<=0) throw new InvalidOperationException("O SDK Futronic retornou um tamanho de imagem inválido.");
                return true;
            });
        }
        catch(DllNotFoundException ex){throw CreateDllLoadException(ex);}
        catch(BadImageFormatException ex){throw CreateDllLoadException(ex);}
    }

    /// <summary>
    /// Applies every capture setting within the current session; the callback pointer is taken from
    /// the static delegate field.
    /// </summary>
    private void ConfigureCapture()
    {
        SetSdkParameter(4,FrameSourceFutronicUsb);
        var ptr=Marshal.GetFunctionPointerForDelegate(SdkProgressCallback);
        CheckSdkResult(NativeMethods.SetParam(5,ptr),"Configurar o callback do leitor");
        SetSdkParameter(13,_farn);
        SetSdkParameter(9,1);
        SetSdkParameter(11,1);
        SetSdkParameter(12,0);
        SetSdkParameter(10,EnrollmentSamples);
        SetSdkParameter(14,CurrentTemplateVersion);
        SetSdkParameter(16,0);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ProgressCallback(IntPtr context,uint stateMask,IntPtr response,uint signal,IntPtr bitmap);

    /// <summary>
    /// Invoked by the SDK during capture, and the finally block always writes a response so the
    /// native side gets an answer. ResponseCancel is written for a null state, a requested
    /// cancellation, the fake-source signal, or an exception, which is stored for CaptureTemplate
    /// to rethrow.
    /// </summary>
    private static void OnSdkProgress(IntPtr context,uint stateMask,IntPtr response,uint signal,IntPtr bitmap)
    {
        // Without a response pointer there is nowhere to write the answer.
        if(response==IntPtr.Zero) return;

        // Default: cancelar. Nunca deixe a API biométrica aguardar indefinidamente.
        var result=ResponseCancel;
        CallbackState? state=null;
        try
        {
            state=(CallbackState?)GCHandle.FromIntPtr(context).Target;
            if(state is null || state.CancellationToken.IsCancellationRequested) return;

            // Unrecognised signals, and calls that carry no signal, fall through to
            // ResponseContinue.
            if((stateMask & StateSignalProvided)!=0)
            {
                switch((int)signal)
                {
                    case SignalTouchSensor:
                        state.Progress?.Report("Encoste o dedo.");
                        break;
                    case SignalTakeOff:
                        state.Progress?.Report("Retire o dedo.");
                        break;
                    // Returning here skips the continue assignment, so cancel is written and
                    // CaptureTemplate later reports the fake source.
                    case SignalFakeSource:
                        state.FakeSourceDetected=true;
                        state.Progress?.Report("Possível dedo falso detectado; captura cancelada.");
                        return;
                }
            }
            result=ResponseContinue;
        }
        catch(Exception ex)
        {
            if(state is not null) state.CallbackException=ex;
        }
        finally
        {
            Marshal.WriteInt32(response,result);
        }
    }

    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer stays reachable
    /// and is never collected while the SDK can call it.
    /// </summary>
    private static readonly ProgressCallback SdkProgressCallback=OnSdkProgress;

    /// <summary>
    /// Prepends the marker; a 500-byte template becomes 508 bytes with an 8-byte marker.
    /// </summary>
    private static byte[] AddTemplateMarker(byte[] marker,byte[] template)
    {
        var marked=new byte[marker.Length+template.Length];
        marker.CopyTo(marked,0);
        template.CopyTo(marked,marker.Length);
        return marked;
    }

    /// <summary>
    /// Requires the template to be strictly longer than the marker, so a marker with no payload is
    /// rejected. On success it returns a copy without the prefix, for example 508 bytes to 500.
    /// </summary>
    private static bool TryRemoveTemplateMarker(byte[] template,byte[] marker,out byte[] nativeTemplate)
    {
        if(template.Length>marker.Length && template.AsSpan(0,marker.Length).SequenceEqual(marker))
        {
            nativeTemplate=template.AsSpan(marker.Length).ToArray();
            return true;
        }
        nativeTemplate=Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// The static lock serializes all SDK sessions across instances and threads. If Initialize
    /// fails, CheckSdkResult throws before the try, so Terminate runs only for a session that
    /// started.
    /// </summary>
    private static T WithInitializedSdk<T>(Func<T> operation)
    {
        lock(SdkLock)
        {
            CheckSdkResult(NativeMethods.Initialize(),"Inicializar o SDK Futronic");
            try { return operation(); }
            finally { NativeMethods.Terminate(); }
        }
    }

    /// <summary>
    /// Values go through IntPtr because the native setter takes a pointer-sized argument for both
    /// numbers and callback pointers.
    /// </summary>
    private static void SetSdkParameter(int parameter,int value)
    {
        CheckSdkResult(NativeMethods.SetParam((uint)parameter,new IntPtr(value)),$"Configurar o parâmetro {parameter} do SDK");
    }

    /// <summary>
    /// Maps a non-zero return code to a Portuguese description and throws the nested exception
    /// carrying the code, which lets callers filter on it as EnrollAsync does with 10.
    /// </summary>
    private static void CheckSdkResult(int result,string operation)
    {
        if(result==RetCodeOk) return;
        var detail=result switch
        {
            1=>"memória insuficiente",
            2=>"argumento inválido",
            3=>"SDK já inicializado por outro processo ou operação",
            4=>"template incompatível com a finalidade",
            5=>"erro interno",
            6=>"não foi possível capturar",
            7=>"operação cancelada",
            8=>"limite de tentativas excedido",
            10=>"amostragem inconsistente",
            11=>"limite de avaliação do SDK excedido",
            201=>"origem de imagem não configurada",
            202=>"leitor não conectado",
            203=>"falha no dispositivo",
            204=>"imagem vazia",
            205=>"possível dedo falso",
            206=>"hardware incompatível",
            207=>"firmware incompatível",
            208=>"dispositivo alterado durante a operação",
            209=>"software incompatível",
            _=>"erro não documentado"
        };
        throw new FutronicSdkException(result,$"{operation} falhou: {detail} (código Futronic {result}).");
    }

    private static InvalidOperationException CreateDllLoadException(Exception inner)
        => new("Não foi possível carregar FTRAPI.dll ou ftrScanAPI.dll. Verifique se as DLLs do SDK Futronic 4.2 estão ao lado do aplicativo e se o processo é x86.",inner);
    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Exchange in Dispose so a flag set on another thread
    /// is observed.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if(Volatile.Read(ref _disposed)!=0) throw new ObjectDisposedException(nameof(VendorSdkFingerprintReader));
    }

    private sealed class FutronicSdkException(int code,string message):InvalidOperationException(message)
    {
        public int Code { get; }=code;
    }

    /// <summary>
    /// Written by the progress callback and read by CaptureTemplate only after Enroll returns.
    /// </summary>
    private sealed class CallbackState(IProgress<string>? progress,CancellationToken cancellationToken)
    {
        public IProgress<string>? Progress { get; }=progress;
        public CancellationToken CancellationToken { get; }=cancellationToken;
        public bool FakeSourceDetected { get; set; }
        public Exception? CallbackException { get; set; }
    }

    /// <summary>
    /// All entry points use stdcall and exact export names. Apart from Initialize and Terminate,
    /// they are called only inside a session opened by WithInitializedSdk.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("FTRAPI.dll",EntryPoint="FTRInitialize",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern int Initialize();

        [DllImport("FTRAPI.dll",EntryPoint="FTRTerminate",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern void Terminate();

        [DllImport("FTRAPI.dll",EntryPoint="FTRSetParam",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern int SetParam(uint parameter,IntPtr value);

        [DllImport("FTRAPI.dll",EntryPoint="FTRGetParam",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern int GetParam(uint parameter,out int value);

        [DllImport("FTRAPI.dll",EntryPoint="FTREnroll",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern int Enroll(IntPtr userContext,uint purpose,ref NativeData template);

        [DllImport("FTRAPI.dll",EntryPoint="FTRSetBaseTemplate",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern int SetBaseTemplate(ref NativeData template);

        [DllImport("FTRAPI.dll",EntryPoint="FTRIdentifyN",ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
        internal static extern int IdentifyN(
            ref NativeIdentifyArray templates,
            ref uint matchCount,
            ref NativeMatchedArray matches);
    }

    /// <summary>
    /// Pack=1 leaves these layouts without padding; in the required 32-bit process NativeData is 8
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=1)]
    private struct NativeData
    {
        public uint Size;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential,Pack=1)]
    private struct NativeIdentifyArray
    {
        public uint TotalNumber;
        public IntPtr Members;
    }

    [StructLayout(LayoutKind.Sequential,Pack=1)]
    private struct NativeIdentifyRecord
    {
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=16)]
        public byte[] KeyValue;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential,Pack=1)]
    private struct NativeMatchedArray
    {
        public uint TotalNumber;
        public IntPtr Members;
    }

    [StructLayout(LayoutKind.Sequential,Pack=1)]
    private struct NativeMatchedRecord
    {
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=16)]
        public byte[] KeyValue;
        public int Farn;
    }

    /// <summary>
    /// Fixed at construction and applied to every capture and identify session.
    /// </summary>
    private readonly int _farn;
    private const int FrameSourceFutronicUsb=1;
    private const int PurposeIdentify=2;
    private const int PurposeEnroll=3;
    private const int EnrollmentSamples=1;
    private const int CurrentTemplateVersion=3;
    private const int MaxTemplateSizeBytes=64_000;
    private const int SignalTouchSensor=1;
    private const int SignalTakeOff=2;
    private const int SignalFakeSource=3;
    private const int StateSignalProvided=2;
    private const int ResponseCancel=1;
    private const int ResponseContinue=2;
    private const int RetCodeOk=0;
    /// <summary>
    /// Distinct prefixes keep the two kinds of template apart: the probe passed to Identify needs
    /// the ID prefix, and every usable gallery entry needs the EN prefix.
    /// </summary>
    private static readonly byte[] ProbeTemplateMarker="FTR42-ID"u8.ToArray();
    private static readonly byte[] EnrolledTemplateMarker="FTR42-EN"u8.ToArray();
    private static readonly object SdkLock=new();
    /// <summary>
    /// 0 while usable and 1 after Dispose; it is an int so Interlocked and Volatile can operate on
    /// it.
    /// </summary>
    private int _disposed;
}
