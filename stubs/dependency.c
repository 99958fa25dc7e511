/*
 * Empty stand-in for the engine's dependencies paddle2onnx.dll, onnxruntime.dll and
 * opencv_world420.dll: an ELF shared object under each Windows name, with nothing in it, so that
 * ComDocumentAIHelper.LoadNativeLibrary finds and loads all four files of the engine.
 */
int documentai_dependency_stand_in;
