// Placeholder: the stand-in renderer runs no shader.
