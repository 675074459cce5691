# Loads the native Eltador plug-in host into SketchUp; registration fills in the host's path.
module Eltador
  PLUGIN_HOST_FILE = {SketchupPluginHostFile}

  require PLUGIN_HOST_FILE
end
