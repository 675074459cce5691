# Registers the Eltador extension with SketchUp, which then loads eltador/loader.rb.
require 'sketchup.rb'
require 'extensions.rb'

module Eltador
  unless file_loaded?(__FILE__)
    extension = SketchupExtension.new('Eltador', 'eltador/loader')
    extension.creator = 'Eltador'
    extension.description = 'Eltador for SketchUp.'
    Sketchup.register_extension(extension, true)
    file_loaded(__FILE__)
  end
end
