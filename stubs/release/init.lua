ENC3 stand-in resource
